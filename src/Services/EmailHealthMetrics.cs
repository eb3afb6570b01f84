using System;
using System.Collections.Generic;

namespace QuadeLia.Services
{
    /// <summary>
    /// Email send results within one monitoring window. Rates are percentages of TotalEmails.
    /// </summary>
    public class EmailHealthMetrics
    {
        public DateTime WindowStart { get; set; }
        public DateTime WindowEnd { get; set; }
        public int TotalEmails { get; set; }
        public int SuccessfulEmails { get; set; }
        public int FailedEmails { get; set; }
        public double SuccessRate { get; set; }
        public double ErrorRate { get; set; }
        public double AverageResponseTimeMs { get; set; }
        public int SmtpConnectionErrors { get; set; }
        public int AuthenticationErrors { get; set; }
        public int TimeoutErrors { get; set; }
        public int ValidationErrors { get; set; }
        public Dictionary<string, int> ErrorsByType { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> EmailsByContext { get; set; } = new Dictionary<string, int>();
    }
}
