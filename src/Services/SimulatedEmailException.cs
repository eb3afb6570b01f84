/*
 * Carries the scenario, reason and email identifier of a deliberately simulated email failure,
 * with a message built from the scenario and reason.
 */
using Sentry;
using System;

namespace QuadeLia.Services
{
    /// <summary>
    /// Exception raised for a simulated email failure scenario.
    /// </summary>
    public class SimulatedEmailException : Exception
    {
        public EmailTestScenario Scenario { get; }
        public string SimulationReason { get; }
        public string EmailId { get; }

        public SimulatedEmailException(
            EmailTestScenario scenario,
            string simulationReason,
            string emailId = null)
            : base($"Simulated email failure: {scenario} - {simulationReason}")
        {
            Scenario = scenario;
            SimulationReason = simulationReason;
            // A null email id is stored as "UNKNOWN", so EmailId is never null.
            EmailId = emailId ?? "UNKNOWN";
        }

        /// <summary>
        /// Same as the constructor above but keeps the causing exception as InnerException; emailId
        /// has no default here, yet null maps to "UNKNOWN" the same way.
        /// </summary>
        public SimulatedEmailException(
            EmailTestScenario scenario,
            string simulationReason,
            string emailId,
            Exception innerException)
            : base($"Simulated email failure: {scenario} - {simulationReason}", innerException)
        {
            Scenario = scenario;
            SimulationReason = simulationReason;
            EmailId = emailId ?? "UNKNOWN";
        }
    }
}
