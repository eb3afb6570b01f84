namespace QuadeLia.Services
{
    /// <summary>
    /// Failure scenario that EmailService simulates ahead of a send while testing; None sends
    /// normally.
    /// </summary>
    public enum EmailTestScenario
    {
        None,
        ClientEmailFails,
        ConsultantEmailFails,
        BothEmailsFail,
        RandomFailures,
        InvalidEmail,
        SmtpConnectionError,
        Timeout
    }
}
