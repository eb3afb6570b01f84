using QuadeLia.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuadeLia.Views
{
    /// <summary>
    /// Last onboarding step: a tip about the navigation menu, shown once.
    /// </summary>
    public sealed partial class OnboardingMenuTooltipView : UserControl
    {
        public OnboardingMenuTooltipView()
        {
            InitializeComponent();
        }

        private void GotItButton_Click(object sender, RoutedEventArgs e)
        {
            OnboardingManager.Instance.CompleteMenuTooltip();
        }
    }
}
