/*
 * Support page that shows the running app version and opens the system mail client or the default
 * browser through the launcher. Both launch paths follow the same pattern: try the launch, and if
 * it reports failure or throws, show a modal dialog with manual instructions, but only while the
 * control is attached to a window. One helper supplies the version for the screen and the mail
 * subject, preferring the package identity over the assembly version.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.System;

namespace QuadeLia.Views
{
    public sealed partial class HelpSupportView : UserControl
    {
        private const string SupportEmailAddress = "support@prep-software.example";
        private static readonly Uri WebsiteUri = new Uri("https://prep-software.example/");

        public HelpSupportView()
        {
            InitializeComponent();
            // The version is resolved once here, and the email handler resolves it again on each
            // click.
            AppVersionTextBlock.Text = ResolveCurrentAppVersion();
        }

        private async void EmailDeveloperButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var appVersion = ResolveCurrentAppVersion();
                // Escaping turns spaces and the "&" into percent codes, so the ampersand is not
                // read as the start of another mailto query field.
                var subject = Uri.EscapeDataString("Help & Support Request - Version: " + appVersion);
                var launchSucceeded = await Launcher.LaunchUriAsync(new Uri("mailto:" + SupportEmailAddress + "?subject=" + subject));

                // False means no handler accepted the URI. Without a XamlRoot the dialog cannot be
                // placed, so the failure then goes unreported.
                if (!launchSucceeded && this.XamlRoot != null)
                {
                    var fallbackDialog = new ContentDialog
                    {
                        Title = "Unable to Open Mail",
                        Content = "No email app was available. Please email " + SupportEmailAddress + ".",
                        CloseButtonText = "OK",
                        DefaultButton = ContentDialogButton.Close,
                        XamlRoot = this.XamlRoot
                    };
                    await fallbackDialog.ShowAsync();
                }
            }
            catch
            {
                // Exceptions from the launch or from the first dialog end up here and get the same
                // message. Catching matters because an async void handler has no caller to receive
                // the exception.
                if (this.XamlRoot != null)
                {
                    var fallbackDialog = new ContentDialog
                    {
                        Title = "Unable to Open Mail",
                        Content = "No email app was available. Please email " + SupportEmailAddress + ".",
                        CloseButtonText = "OK",
                        DefaultButton = ContentDialogButton.Close,
                        XamlRoot = this.XamlRoot
                    };
                    await fallbackDialog.ShowAsync();
                }
            }
        }

        private async void VisitWebsiteButton_Click(object sender, RoutedEventArgs e)
        {
            // Both website buttons share one routine, so their failure handling stays identical.
            await LaunchWebsiteAsync();
        }

        private async void WebsiteLinkButton_Click(object sender, RoutedEventArgs e)
        {
            await LaunchWebsiteAsync();
        }

        private async Task LaunchWebsiteAsync()
        {
            try
            {
                var launchSucceeded = await Launcher.LaunchUriAsync(WebsiteUri);
                if (!launchSucceeded && this.XamlRoot != null)
                {
                    var fallbackDialog = new ContentDialog
                    {
                        Title = "Unable to Open Website",
                        Content = "We couldn't open prep-software.example. Please try again from your default browser.",
                        CloseButtonText = "OK",
                        DefaultButton = ContentDialogButton.Close,
                        XamlRoot = this.XamlRoot
                    };
                    await fallbackDialog.ShowAsync();
                }
            }
            catch
            {
                // This shows the same dialog as the false-result branch, for when the launch call
                // throws instead of returning false.
                if (this.XamlRoot != null)
                {
                    var fallbackDialog = new ContentDialog
                    {
                        Title = "Unable to Open Website",
                        Content = "We couldn't open prep-software.example. Please try again from your default browser.",
                        CloseButtonText = "OK",
                        DefaultButton = ContentDialogButton.Close,
                        XamlRoot = this.XamlRoot
                    };
                    await fallbackDialog.ShowAsync();
                }
            }
        }

        private static string ResolveCurrentAppVersion()
        {
            try
            {
                // Package.Current needs package identity, which is absent when the app runs
                // unpackaged, so this read can throw.
                var version = Package.Current.Id.Version;
                return version.Major + "." + version.Minor + "." + version.Build + "." + version.Revision;
            }
            catch
            {
                // Falls back to the assembly version as four dot-separated parts, or "unknown"
                // when the assembly carries no version.
                return typeof(HelpSupportView).Assembly.GetName().Version?.ToString() ?? "unknown";
            }
        }
    }
}
