using System;
using QuadeLia.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuadeLia.Views.Controls
{
    /// <summary>
    /// The app update prompt that MainWindow shows in its global overlay. Download either updates
    /// in place through App Installer (bare MSIX installs) or opens the download page; close and
    /// remind-later only report the choice, and MainWindow hides the prompt.
    /// </summary>
    public sealed partial class AppUpdateNotificationView : UserControl
    {
        private AppVersionCheckResult? _result;
        private bool _migrationFailed;

        /// <summary>Raised with the download URL once the download has been started.</summary>
        public event EventHandler<string>? DownloadRequested;
        public event EventHandler? Dismissed;
        public event EventHandler? RemindLaterRequested;

        public AppUpdateNotificationView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the prompt from a check result. False when there is nothing to show or the texts
        /// could not be set; MainWindow then leaves the prompt hidden.
        /// </summary>
        public bool Show(AppVersionCheckResult result)
        {
            if (result == null || !result.IsUpdateAvailable)
            {
                return false;
            }

            try
            {
                _result = result;
                VersionTextBlock.Text = $"Version {result.LatestVersion} is available. You have version {result.CurrentVersion}.";
                ReleaseNotesTextBlock.Text = result.ReleaseNotes ?? string.Empty;
                ReleaseNotesTextBlock.Visibility = string.IsNullOrWhiteSpace(result.ReleaseNotes)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                UpdateProgressBar.Visibility = Visibility.Collapsed;
                StatusTextBlock.Visibility = Visibility.Collapsed;
                SetButtonsEnabled(true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private async void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            var result = _result;
            if (result == null) return;

            SetButtonsEnabled(false);
            try
            {
                if (AppInstallerMigrationService.ShouldOfferInAppMigration(InstallProvenanceService.Current, _migrationFailed))
                {
                    UpdateProgressBar.Value = 0;
                    UpdateProgressBar.Visibility = Visibility.Visible;
                    StatusTextBlock.Text = "Installing the update...";
                    StatusTextBlock.Visibility = Visibility.Visible;

                    var progress = new Progress<double>(value => UpdateProgressBar.Value = value);
                    var migration = await AppInstallerMigrationService.MigrateAsync(progress);
                    UpdateProgressBar.Visibility = Visibility.Collapsed;
                    if (!AppInstallerMigrationService.ShouldFallBackToBrowser(migration))
                    {
                        DownloadRequested?.Invoke(this, result.DownloadUrl);
                        return;
                    }

                    // A failed in-place update is not offered again this session.
                    _migrationFailed = true;
                    StatusTextBlock.Text = "The update could not be installed here; opening the download page.";
                }

                await Windows.System.Launcher.LaunchUriAsync(new Uri(result.DownloadUrl));
                DownloadRequested?.Invoke(this, result.DownloadUrl);
            }
            catch (Exception)
            {
                StatusTextBlock.Text = "The download page could not be opened.";
                StatusTextBlock.Visibility = Visibility.Visible;
            }
            finally
            {
                SetButtonsEnabled(true);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Dismissed?.Invoke(this, EventArgs.Empty);
        }

        private void RemindLaterButton_Click(object sender, RoutedEventArgs e)
        {
            RemindLaterRequested?.Invoke(this, EventArgs.Empty);
        }

        private void SetButtonsEnabled(bool enabled)
        {
            DownloadButton.IsEnabled = enabled;
            RemindLaterButton.IsEnabled = enabled;
            CloseButton.IsEnabled = enabled;
        }
    }
}
