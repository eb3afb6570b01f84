using System;
using Windows.ApplicationModel;

namespace QuadeLia.Services
{
    /// <summary>
    /// How this copy of the app was installed, which decides who delivers updates.
    /// </summary>
    public enum InstallProvenance
    {
        /// <summary>Packaged and installed through an .appinstaller file: App Installer updates it.</summary>
        Enrolled,
        /// <summary>Packaged, but installed from a bare .msix: nothing updates it by itself.</summary>
        BareMsix,
        /// <summary>Runs without package identity (a plain build or copy).</summary>
        Unpackaged
    }

    /// <summary>
    /// Reads the install provenance once from the package identity and its App Installer info.
    /// </summary>
    public static class InstallProvenanceService
    {
        private static readonly Lazy<InstallProvenance> CurrentValue = new Lazy<InstallProvenance>(Detect);

        public static InstallProvenance Current => CurrentValue.Value;

        private static InstallProvenance Detect()
        {
            Package package;
            try
            {
                // Package.Current throws when the process has no package identity.
                package = Package.Current;
            }
            catch (Exception)
            {
                return InstallProvenance.Unpackaged;
            }

            try
            {
                return package.GetAppInstallerInfo() != null
                    ? InstallProvenance.Enrolled
                    : InstallProvenance.BareMsix;
            }
            catch (Exception)
            {
                return InstallProvenance.BareMsix;
            }
        }
    }
}
