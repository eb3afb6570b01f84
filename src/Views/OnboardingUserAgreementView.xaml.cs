using QuadeLia.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuadeLia.Views
{
    /// <summary>
    /// The user agreement. During onboarding it asks for consent; read-only, it only shows the
    /// text.
    /// </summary>
    public sealed partial class OnboardingUserAgreementView : UserControl
    {
        private bool _isReadOnly;

        public OnboardingUserAgreementView()
        {
            InitializeComponent();
        }

        public bool IsReadOnly
        {
            get => _isReadOnly;
            set
            {
                _isReadOnly = value;
                AcceptButton.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            OnboardingManager.Instance.AcceptUserAgreementAndContinue();
        }
    }
}
