namespace QuadeLia.Services
{
    /// <summary>
    /// The shape of emailsettings.json. Every value is optional; EmailConfigurationService
    /// supplies the defaults.
    /// </summary>
    public class EmailSettings
    {
        /// <summary>
        /// Each section is nullable, so a section missing from the file stays null instead of
        /// holding an empty object.
        /// </summary>
        public EmailConfigurationSettings? EmailConfiguration { get; set; }
        public ApplicationInsightsSettings? ApplicationInsights { get; set; }
        public FirebaseEmailSettings? Firebase { get; set; }
        public EmailTestingSettings? EmailTesting { get; set; }
        public EmailRolloutSettings? EmailRollout { get; set; }
    }

    /// <summary>
    /// Every member is nullable, so a key missing from the file reads as null rather than as zero,
    /// false or empty. Only null means unset.
    /// </summary>
    public class EmailConfigurationSettings
    {
        public string? GmailUsername { get; set; }
        public string? GmailAppPassword { get; set; }
        public string? EmailFromName { get; set; }
        public string? AdminEmail { get; set; }
        public string? ConsultantEmail { get; set; }
        /// <summary>
        /// A decimal keeps a price such as 49.99 exact, which a double would not.
        /// </summary>
        public decimal? BaseConsultationPrice { get; set; }
        public string? SmtpHost { get; set; }
        public int? SmtpPort { get; set; }
        public bool? EnableSsl { get; set; }
    }

    public class ApplicationInsightsSettings
    {
        public string? ConnectionString { get; set; }
    }

    public class FirebaseEmailSettings
    {
        public string? ProjectId { get; set; }
        public string? ServiceAccountPath { get; set; }
        public bool? UseCloudFunctionsTrigger { get; set; }
    }

    public class EmailTestingSettings
    {
        public bool? EnableTestMode { get; set; }
        public string? TestScenario { get; set; }
        public int? SimulateDelay { get; set; }
        public string? TestErrorMessage { get; set; }
    }

    public class EmailRolloutSettings
    {
        public string? CurrentPhase { get; set; }
        public bool? AutoRollbackEnabled { get; set; }
        public int? ErrorThresholdPercent { get; set; }
        public int? CheckWindowMinutes { get; set; }
    }
}
