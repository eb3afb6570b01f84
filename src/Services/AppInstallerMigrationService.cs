/*
 * Asks the Windows package manager to install from a fixed App Installer URL, forwarding progress
 * and honoring cancellation, and turns every outcome, thrown exceptions included, into a
 * MigrationResult. Small predicates decide when to offer this migration and when a failed result
 * sends the user to the browser instead.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Management.Deployment;

namespace QuadeLia.Services
{
    public sealed class MigrationResult
    {
        public bool Succeeded { get; }
        public string ErrorMessage { get; }

        private MigrationResult(bool succeeded, string errorMessage)
        {
            Succeeded = succeeded;
            // A null message becomes empty, so ErrorMessage is never null.
            ErrorMessage = errorMessage ?? string.Empty;
        }

        public static MigrationResult Success() => new MigrationResult(true, string.Empty);
        public static MigrationResult Failure(string errorMessage) => new MigrationResult(false, errorMessage);
    }

    public static class AppInstallerMigrationService
    {
        public const string StableAppInstallerUrl = "https://downloads.vendor.example/windows/astb-prep/EvveRa.appinstaller";
        internal const string ChannelUrlOverrideEnvVar = "ASTB_APP_INSTALLER_CHANNEL_URL";
        internal const int ConsentTimeoutSeconds = 45;

        internal static string ResolveChannelUrl() => StableAppInstallerUrl;

        public static async Task<MigrationResult> MigrateAsync(
            IProgress<double> progress,
            CancellationToken cancellationToken = default)
        {
            try
            {
                string url = ResolveChannelUrl();
                var pm = new PackageManager();
                var op = pm.RequestAddPackageByAppInstallerFileAsync(
                    new Uri(url),
                    AddPackageByAppInstallerOptions.ForceTargetAppShutdown,
                    null);

                // Forwards the deployment percentage; the null-conditional lets callers pass no
                // progress sink.
                op.Progress = (_, p) => progress?.Report(p.percentage);
                // Cancelling the token cancels the deployment, which makes the awaited task throw
                // OperationCanceledException, caught below.
                var registration = cancellationToken.Register(() => op.Cancel());
                try
                {
                    var result = await op.AsTask();
                    // A non-null extended error code marks a failed deployment; ErrorText is
                    // preferred, with the exception's message as fallback.
                    if (result.ExtendedErrorCode != null)
                    {
                        return MigrationResult.Failure(result.ErrorText ?? result.ExtendedErrorCode.Message);
                    }
                }
                finally
                {
                    // Disposing the registration stops a later cancellation from calling Cancel on
                    // a finished operation.
                    registration.Dispose();
                }

                return MigrationResult.Success();
            }
            catch (OperationCanceledException)
            {
                return MigrationResult.Failure("Migration was cancelled.");
            }
            catch (Exception ex)
            {
                return MigrationResult.Failure(ex.Message);
            }
        }

        /// <summary>
        /// A null result never falls back; any failed result does.
        /// </summary>
        internal static bool ShouldFallBackToBrowser(MigrationResult result) => result != null && !result.Succeeded;

        // Only `BareMsix` triggers the prompt.
        internal static bool ShouldOfferInAppMigration(InstallProvenance provenance, bool previousAttemptFailed) =>
            provenance == InstallProvenance.BareMsix && !previousAttemptFailed;
    }
}
