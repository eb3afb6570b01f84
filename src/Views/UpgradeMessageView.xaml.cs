/*
 * Upgrade prompt that opens the website, passes closing to the shared AuthGateManager instance,
 * and rescales its content to fit the available size.
 */
using System;
using QuadeLia.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuadeLia.Views
{
    public sealed partial class UpgradeMessageView : UserControl
    {
        private static readonly Uri WebsiteUri = new Uri("https://prep-software.example");

        public UpgradeMessageView()
        {
            InitializeComponent();
        }

        private async void VisitWebsiteButton_Click(object sender, RoutedEventArgs e)
        {
            await Windows.System.Launcher.LaunchUriAsync(WebsiteUri);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            AuthGateManager.Instance.Dismiss();
        }

        private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var widthScale = e.NewSize.Width / 980d;
            var heightScale = e.NewSize.Height / 760d;
            // The scale is the smaller of the two ratios against a 980×760 layout, clamped to
            // 0.72–1.10. For example, 490×760 gives 0.5, which is raised to 0.72.
            var scale = Math.Max(0.72, Math.Min(1.10, Math.Min(widthScale, heightScale)));

            UpgradeScaleTransform.ScaleX = scale;
            UpgradeScaleTransform.ScaleY = scale;
        }
    }
}
