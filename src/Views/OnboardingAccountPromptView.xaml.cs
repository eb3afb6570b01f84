/*
 * Shows the onboarding sign-in prompt around an embedded AccountView and keeps its title and
 * message in step with the chosen auth mode or the current gate reason. The constructor puts the
 * embedded view into its onboarding layout and listens for its mode changes. A mode change, the
 * Loaded event, setting gate mode and a reset each store their state and call ApplyCopy, which
 * rewrites both text blocks. Gate mode takes precedence over the selected mode. A size handler
 * scales the prompt to between 0.92 and 1.0 of its design size.
 */
using System;
using QuadeLia.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI.Text;

namespace QuadeLia.Views;

public sealed partial class OnboardingAccountPromptView : UserControl
{
    // ==========================================
    // 1. PRIVATE STATE FIELDS
    // ==========================================
    private bool _isAuthenticationGateMode;
    /// <summary>
    /// Last mode reported by the embedded view; None selects the default wording until the user
    /// picks sign-in or sign-up.
    /// </summary>
    private AccountView.OnboardingAuthMode _selectedAuthMode = AccountView.OnboardingAuthMode.None;

    // ==========================================
    // 2. PUBLIC STATE PROPERTIES
    // ==========================================
    public bool IsAuthenticationGateMode
    {
        get => _isAuthenticationGateMode;
        set
        {
            _isAuthenticationGateMode = value;
            // The text updates at once, so setting this after load switches between gate and
            // normal wording without waiting for another event.
            ApplyCopy();
        }
    }

    // ==========================================
    // 3. CONSTRUCTOR & LIFECYCLE
    // ==========================================
    public OnboardingAccountPromptView()
    {
        InitializeComponent();

        EmbeddedAccountView.UseOnboardingAuthLayout = true;
        // Outside gate mode, these mode changes decide the title and message.
        EmbeddedAccountView.OnboardingAuthModeChanged += EmbeddedAccountView_OnboardingAuthModeChanged;
        Loaded += OnboardingAccountPromptView_Loaded;
        Unloaded += OnboardingAccountPromptView_Unloaded;
    }

    public void ResetTransientAuthUiState()
    {
        // Clearing the mode before ApplyCopy brings back the default wording.
        _selectedAuthMode = AccountView.OnboardingAuthMode.None;
        EmbeddedAccountView?.ResetTransientAuthUiState();
        ApplyCopy();
    }

    private void OnboardingAccountPromptView_Unloaded(object sender, RoutedEventArgs e)
    {
        EmbeddedAccountView.OnboardingAuthModeChanged -= EmbeddedAccountView_OnboardingAuthModeChanged;
    }

    private void EmbeddedAccountView_OnboardingAuthModeChanged(object? sender, AccountView.OnboardingAuthMode e)
    {
        _selectedAuthMode = e;
        ApplyCopy();
    }

    private void OnboardingAccountPromptView_Loaded(object sender, RoutedEventArgs e)
    {
        ApplyCopy();
    }

    private void ApplyCopy()
    {
        // Skips the update while the text blocks are not yet created; the Loaded handler applies
        // the text again later.
        if (TitleTextBlock == null || MessageTextBlock == null)
        {
            return;
        }

        // Outside gate mode the wording follows the selected auth mode and the gate reason is
        // ignored; in gate mode the selected mode is ignored.
        if (!_isAuthenticationGateMode)
        {
            switch (_selectedAuthMode)
            {
                case AccountView.OnboardingAuthMode.SignIn:
                    TitleTextBlock.Text = "Welcome Back";
                    MessageTextBlock.Text = "Sign in to continue your ASTB preparation.";
                    break;

                case AccountView.OnboardingAuthMode.SignUp:
                    TitleTextBlock.Text = "Create Your Account";
                    MessageTextBlock.Text = "Sign up to save and sync your progress.";
                    break;

                default:
                    TitleTextBlock.Text = "Create Your Account";
                    MessageTextBlock.Text = "Sign in or create an account to continue. Guest access is not available.";
                    break;
            }

            return;
        }

        TitleTextBlock.Text = "Sign In Required";
        // The reason is read from the shared manager on every call, so the message matches the
        // reason current when ApplyCopy runs.
        MessageTextBlock.Text = BuildGateMessage(OnboardingManager.Instance.CurrentAuthenticationGateReason);
    }

    /// <summary>
    /// Unlisted reasons fall back to the same wording normal mode uses when no auth mode is chosen.
    /// </summary>
    private static string BuildGateMessage(AuthenticationGateReason reason)
    {
        return reason switch
        {
            AuthenticationGateReason.AccountDeleted =>
                "This account was deleted. Create a new account to continue.",
            AuthenticationGateReason.DeviceDeactivated =>
                "This device was deactivated. Sign in again to continue.",
            AuthenticationGateReason.LoggedOut =>
                "You were signed out. Sign in again to continue.",
            _ =>
                "Sign in or create an account to continue. Guest access is not available."
        };
    }

    private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var widthScale = e.NewSize.Width / 920.0;
        var heightScale = e.NewSize.Height / 760.0;
        // Takes the smaller ratio to the 920 by 760 design size and clamps it to 0.92–1.0. For
        // example, 800 by 760 gives 0.870, which is raised to 0.92, and 1200 by 900 gives 1.184,
        // which is capped at 1.0.
        var scale = Math.Max(0.92, Math.Min(1.0, Math.Min(widthScale, heightScale)));
        AccountPromptScaleTransform.ScaleX = scale;
        AccountPromptScaleTransform.ScaleY = scale;
    }

}
