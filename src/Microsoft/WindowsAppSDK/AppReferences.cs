using System;

namespace Microsoft.WindowsAppSDK
{
    /// <summary>
    /// Version constants for the Windows App SDK release this app is built against. The deployment
    /// check below runs against these values.
    /// </summary>
    internal class Release
    {
        internal const ushort Major = 1;
        internal const ushort Minor = 8;
        internal const ushort Patch = 710;
        /// <summary>
        /// Major in the high 16 bits and Minor in the low 16 bits: 1 and 8 give 0x0001_0008. Keep
        /// it in step with Major and Minor.
        /// </summary>
        internal const uint MajorMinor = 0x00010008;
        internal const string Channel = "stable";
        internal const string VersionTag = "";
        internal const string VersionShortTag = "";
        internal const string FormattedVersionTag = "";
        internal const string FormattedVersionShortTag = "";
    }
}

namespace Microsoft.WindowsAppSDK.Runtime
{
    /// <summary>
    /// Publisher identity of the Windows App SDK runtime packages. PublisherId is the suffix shared
    /// by every package family name below.
    /// </summary>
    internal class Identity
    {
        internal const string Publisher = "CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US";
        internal const string PublisherId = "8wekyb3d8bbwe";
    }

    internal class Version
    {
        internal const ushort Major = 8000;
        internal const ushort Minor = 921;
        internal const ushort Build = 1539;
        internal const ushort Revision = 0;
        /// <summary>
        /// Four 16-bit fields packed high to low: 8000 = 0x1F40, 921 = 0x0399, 1539 = 0x0603 and 0,
        /// giving 0x1F40_0399_0603_0000. It must match DotQuadString and the fields above.
        /// </summary>
        internal const ulong UInt64 = 0x1F40039906030000;
        internal const string DotQuadString = "8000.921.1539.0";
    }
}

namespace Microsoft.WindowsAppSDK.Runtime.Packages
{
    internal class Framework
    {
        internal const string PackageFamilyName = "Microsoft.WindowsAppRuntime.1.8_8wekyb3d8bbwe";
    }

    internal class Main
    {
        internal const string PackageFamilyName = "MicrosoftCorporationII.WinAppRuntime.Main.1.8_8wekyb3d8bbwe";
    }

    internal class Singleton
    {
        internal const string PackageFamilyName = "MicrosoftCorporationII.WinAppRuntime.Singleton_8wekyb3d8bbwe";
    }
}

namespace Microsoft.WindowsAppSDK.Runtime.Packages.DDLM
{
    internal class X86
    {
        /// <summary>
        /// The DDLM family names embed the runtime version as a dot quad plus an architecture
        /// suffix. If Version changes, these names must change with it.
        /// </summary>
        internal const string PackageFamilyName = "Microsoft.WinAppRuntime.DDLM.8000.921.1539.0-x8_8wekyb3d8bbwe";
    }

    internal class X64
    {
        internal const string PackageFamilyName = "Microsoft.WinAppRuntime.DDLM.8000.921.1539.0-x6_8wekyb3d8bbwe";
    }

    internal class Arm64
    {
        internal const string PackageFamilyName = "Microsoft.WinAppRuntime.DDLM.8000.921.1539.0-a6_8wekyb3d8bbwe";
    }
}

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    internal class AutoInitialize
    {
        /// <summary>
        /// ModuleInitializer runs when the assembly loads, before App or any WinUI type is touched.
        /// The runtime deployment must be checked before the first XAML call.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            // DeploymentManager reads the runtime referenced by the app's package; without package identity
            // (the unpackaged build) Initialize throws APPMODEL_ERROR_NO_PACKAGE before Main.
            if (global::QuadeLia.Services.AppEnvironmentService.IsPackaged)
                WindowsAppRuntime.DeploymentManagerCS.AutoInitialize.AccessWindowsAppSDK();
#if MICROSOFT_WINDOWSAPPSDK_AUTOINITIALIZE_UNDOCKEDREGFREEWINRT
            Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
#endif
        }
    }
}

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.DeploymentManagerCS
{
    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            // A non-Ok status means the runtime packages for this release are not usable. The
            // process then ends with the extended HRESULT as its exit code.
            var result = WindowsAppRuntime.DeploymentManager.Initialize(AutoInitialize.Options);
            if (result.Status != WindowsAppRuntime.DeploymentStatus.Ok)
            {
                Environment.Exit(result.ExtendedError.HResult);
                Environment.FailFast("WindowsAppRuntime.DeploymentManager.Initialize error 0x{hr:X}");
            }
        }

        internal static WindowsAppRuntime.DeploymentInitializeOptions Options
        {
            // A new options object is built on each read. OnErrorShowUI lets the deployment
            // manager show its own prompt when the runtime is missing.
            get => new WindowsAppRuntime.DeploymentInitializeOptions
            {
                OnErrorShowUI = true
            };
        }
    }
}
