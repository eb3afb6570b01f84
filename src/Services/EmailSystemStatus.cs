using System;
using System.Collections.Generic;

namespace QuadeLia.Services
{
    /// <summary>
    /// Email system status information container class
    /// </summary>
    public class EmailSystemStatus
    {
        /// <summary>
        /// Timestamp when status was generated
        /// </summary>
        public DateTime StatusTimestamp { get; set; }
        
        /// <summary>
        /// Email system version identifier
        /// </summary>
        public string SystemVersion { get; set; }
        
        /// <summary>
        /// Overall system operational status
        /// </summary>
        public bool IsSystemOperational { get; set; }
        
        /// <summary>
        /// Configuration status details
        /// </summary>
        public Dictionary<string, object> Configuration { get; set; } = new Dictionary<string, object>();
        
        /// <summary>
        /// Rollout status and phase information
        /// </summary>
        public Dictionary<string, object> RolloutStatus { get; set; } = new Dictionary<string, object>();
        
        /// <summary>
        /// System health metrics and performance data
        /// </summary>
        public Dictionary<string, object> HealthMetrics { get; set; } = new Dictionary<string, object>();
        
        /// <summary>
        /// Feature availability status
        /// </summary>
        public Dictionary<string, bool> FeatureStatus { get; set; } = new Dictionary<string, bool>();
        
        /// <summary>
        /// Recent email system events
        /// </summary>
        public List<string> RecentEvents { get; set; } = new List<string>();
        
        /// <summary>
        /// Overall health status summary
        /// </summary>
        public string OverallHealthStatus { get; set; }
        
        /// <summary>
        /// System recommendations based on current status
        /// </summary>
        public List<string> Recommendations { get; set; } = new List<string>();
        
        /// <summary>
        /// Active system alerts requiring attention
        /// </summary>
        public List<string> ActiveAlerts { get; set; } = new List<string>();
    }
}
