using QuadeLia.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuadeLia.Views
{
    /// <summary>
    /// First onboarding step; continuing moves on to the feature tour.
    /// </summary>
    public sealed partial class OnboardingWelcomeView : UserControl
    {
        public OnboardingWelcomeView()
        {
            InitializeComponent();
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            OnboardingManager.Instance.AdvanceToNextState();
        }
    }
}
