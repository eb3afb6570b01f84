using System;
using System.Collections.Generic;

namespace QuadeLia.Models
{
    /// <summary>
    /// Represents the result of loading test data for a specific simulator
    /// </summary>
    public class SimulatorLoadResult<T>
    {
        /// <summary>
        /// Defaults describe a successful empty load, so a bare new instance reads as success.
        /// </summary>
        public List<T> Data { get; set; } = new List<T>();
        public bool IsSuccess { get; set; } = true;
        public string ErrorMessage { get; set; } = string.Empty;
        public Exception? Exception { get; set; }
        public string SimulatorName { get; set; } = string.Empty;
        public int RetryAttempts { get; set; } = 0;

        /// <summary>
        /// Creates a successful result with data
        /// </summary>
        public static SimulatorLoadResult<T> Success(List<T> data, string simulatorName)
        {
            return new SimulatorLoadResult<T>
            {
                Data = data ?? new List<T>(),
                IsSuccess = true,
                SimulatorName = simulatorName
            };
        }

        /// <summary>
        /// Creates a failed result with error information
        /// </summary>
        public static SimulatorLoadResult<T> Failure(string errorMessage, Exception? exception, string simulatorName, int retryAttempts = 0)
        {
            return new SimulatorLoadResult<T>
            {
                Data = new List<T>(),
                IsSuccess = false,
                ErrorMessage = errorMessage,
                Exception = exception,
                SimulatorName = simulatorName,
                RetryAttempts = retryAttempts
            };
        }
    }

    /// <summary>
    /// Aggregates results from all simulators for UserProgressData loading
    /// </summary>
    public class UserProgressLoadResult
    {
        /// <summary>
        /// These start as null! and must all be assigned before any member below is read, or it
        /// throws NullReferenceException.
        /// </summary>
        public SimulatorLoadResult<DichoticListeningTestData> DLTResult { get; set; } = null!;
        public SimulatorLoadResult<UAVTestData> UAVResult { get; set; } = null!;
        public SimulatorLoadResult<TerrainIdentificationTestData> TIResult { get; set; } = null!;
        public SimulatorLoadResult<RearCockpitGameData> RCResult { get; set; } = null!;
        public SimulatorLoadResult<CompletedTestData> StandardTestsResult { get; set; } = null!;

        /// <summary>
        /// Gets whether all simulators loaded successfully
        /// </summary>
        public bool AllSuccessful => DLTResult.IsSuccess && UAVResult.IsSuccess && TIResult.IsSuccess && RCResult.IsSuccess && StandardTestsResult.IsSuccess;

        /// <summary>
        /// Gets the count of successful simulator loads
        /// </summary>
        public int SuccessfulCount
        {
            get
            {
                int count = 0;
                if (DLTResult.IsSuccess) count++;
                if (UAVResult.IsSuccess) count++;
                if (TIResult.IsSuccess) count++;
                if (RCResult.IsSuccess) count++;
                if (StandardTestsResult.IsSuccess) count++;
                return count;
            }
        }

        /// <summary>
        /// Gets the count of failed simulator loads
        /// </summary>
        public int FailedCount => 5 - SuccessfulCount;

        /// <summary>
        /// Gets failed simulator names
        /// </summary>
        public List<string> FailedSimulators
        {
            get
            {
                var failed = new List<string>();
                if (!DLTResult.IsSuccess) failed.Add(DLTResult.SimulatorName);
                if (!UAVResult.IsSuccess) failed.Add(UAVResult.SimulatorName);
                if (!TIResult.IsSuccess) failed.Add(TIResult.SimulatorName);
                if (!RCResult.IsSuccess) failed.Add(RCResult.SimulatorName);
                if (!StandardTestsResult.IsSuccess) failed.Add(StandardTestsResult.SimulatorName);
                return failed;
            }
        }

        /// <summary>
        /// Gets a summary error message for display to user
        /// </summary>
        public string GetErrorSummary()
        {
            if (AllSuccessful)
                return string.Empty;

            // All five failing is treated as a connection problem rather than listing every name.
            if (FailedCount == 5)
                return "No test data could be loaded. Please check your database connection.";

            // Names come from SimulatorName, so a failure built with an empty name shows as a
            // blank entry.
            var failedNames = string.Join(", ", FailedSimulators);
            return $"Some test data couldn't be loaded: {failedNames}. Other data loaded successfully.";
        }

        /// <summary>
        /// Converts successful results to UserProgressAllData
        /// </summary>
        public Services.UserProgressAllData ToUserProgressAllData()
        {
            // StandardTestsResult is not copied, so its data never reaches the returned object.
            return new Services.UserProgressAllData
            {
                DLTTests = DLTResult.Data,
                UAVTests = UAVResult.Data,
                TITests = TIResult.Data,
                RCTests = RCResult.Data
            };
        }
    }
}
