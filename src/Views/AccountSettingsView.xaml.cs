/*
 * Drives an account settings control that shows either a guest sign-in/sign-up form or a signed-in
 * account summary, plus a panel that lists and deactivates registered devices. ApplyAuthState is
 * the main entry point. It records the anonymous flag and uid, toggles the sections, and, when a
 * signed-in uid has not had its devices loaded yet, starts a device load and an entitlement
 * refresh. Entitlement and network singletons report changes through events that are marshalled
 * onto the view's dispatcher and re-run the tier badge and network presentation methods. The
 * _isInternetAvailable flag set by the network presentation gates the device buttons and the
 * automatic loads. Auth, verification, sign-out and delete actions are only raised as events for a
 * host to carry out, while device listing and deactivation call the device service directly.
 */
using QuadeLia.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;

namespace QuadeLia.Views;

public sealed partial class AccountSettingsView : UserControl
{
    /// <summary>
    /// Display row bound to DevicesListView and built by BuildDeviceRows.
    /// DeactivateDeviceButton_Click expects the clicked button's Tag to be a device id string that
    /// is also a key in _registeredDeviceLookup.
    /// </summary>
    public sealed class DeviceListRow
    {
        public string? DeviceId { get; set; }
        public string? DisplayName { get; set; }
        public string? DetailsLine { get; set; }
        public string? LastSeenLine { get; set; }
        public string? ActionLabel { get; set; }
        /// <summary>
        /// True only for an active device other than the one this app runs on, matching the checks
        /// DeactivateDeviceButton_Click repeats before acting.
        /// </summary>
        public bool CanDeactivate { get; set; }
    }

    /// <summary>
    /// Mirrors _activeAuthTab through CurrentGuestAuthMode and is reported to the host through
    /// GuestAuthModeChanged whenever SwitchAuthTab runs.
    /// </summary>
    public enum GuestAuthMode
    {
        SignIn,
        SignUp
    }

    private readonly DeviceManagementService _deviceManagementService;
    private readonly EntitlementService _entitlementService;
    private readonly NetworkConditionMonitor _networkConditionMonitor;
    /// <summary>
    /// Ordinal, case-sensitive map from device id to the service record. It is rebuilt after each
    /// successful load and skips devices with blank ids, so those still get a row but a deactivate
    /// click for them finds no entry and returns.
    /// </summary>
    private readonly Dictionary<string, DeviceManagementService.RegisteredDevice> _registeredDeviceLookup;
    /// <summary>
    /// Null only until the first ApplyAuthState. After that it holds the trimmed uid, or an empty
    /// string for a blank uid, and a change in this value clears
    /// _hasLoadedDevicesForCurrentSession.
    /// </summary>
    private string? _currentUid;
    /// <summary>
    /// Overwritten from the network monitor by ApplyNetworkAwarePresentation, which the constructor
    /// already calls, so the initial true only covers the time before that call.
    /// </summary>
    private bool _isInternetAvailable = true;
    /// <summary>
    /// Re-entrancy guard for LoadDevicesAsync. A call made while a load is pending returns at once
    /// and does not wait for the running load.
    /// </summary>
    private bool _isLoadingDevices;
    private bool _isDevicePanelBusy;
    /// <summary>
    /// Keeps repeated ApplyAuthState calls from refetching devices. It becomes true only after a
    /// successful load and is cleared by a uid change or by ShowDevicesPanel.
    /// </summary>
    private bool _hasLoadedDevicesForCurrentSession;
    private bool _useOnboardingAuthLayout;
    /// <summary>
    /// One-shot flag, so the onboarding layout switches to the Sign Up tab once each time it
    /// appears and later ApplyAuthState calls do not override the tab the user picked.
    /// </summary>
    private bool _hasAppliedOnboardingDefaultGuestTab;
    private int _activeAuthTab; // 0 = SignIn, 1 = SignUp
    /// <summary>
    /// Starts true so that tier texts painted by the constructor read as guest before any auth
    /// state arrives.
    /// </summary>
    private bool _currentAuthIsAnonymous = true;
    private const string AuthSupportEmail = "auth-help@support.example";

    /// <summary>
    /// The view performs none of these actions itself. It raises them with no payload, or with the
    /// raw field text, for the host to handle.
    /// </summary>
    public event EventHandler? SendVerificationRequested;
    public event EventHandler? SignOutRequested;
    public event EventHandler? DeleteAccountRequested;
    public event EventHandler? ManageDevicesRequested;
    public event EventHandler<(string Email, string Password)>? SignInRequested;
    public event EventHandler<(string Email, string Password)>? SignUpRequested;
    public event EventHandler<string>? ForgotPasswordRequested;
    public event EventHandler<GuestAuthMode>? GuestAuthModeChanged;

    /// <summary>
    /// Services are resolved before their events are hooked, and the last three calls paint the
    /// help text, tier badge and network state so the control is consistent before the first
    /// ApplyAuthState.
    /// </summary>
    public AccountSettingsView()
    {
        this.InitializeComponent();
        _deviceManagementService = DeviceManagementService.Instance;
        _entitlementService = EntitlementService.Instance;
        _networkConditionMonitor = NetworkConditionMonitor.Instance;
        _registeredDeviceLookup = new Dictionary<string, DeviceManagementService.RegisteredDevice>(StringComparer.Ordinal);
        _entitlementService.EntitlementChanged += OnEntitlementChanged;
        _networkConditionMonitor.PropertyChanged += NetworkConditionMonitor_PropertyChanged;
        Unloaded += AccountSettingsView_Unloaded;
        SignInButton.Click += SignInButton_Click;
        SignUpButton.Click += SignUpButton_Click;
        ForgotPasswordButton.Click += ForgotPasswordButton_Click;
        SignInPasswordBox.KeyDown += SignInPasswordBox_KeyDown;
        SignUpPasswordBox.KeyDown += SignUpPasswordBox_KeyDown;
        SignUpConfirmPasswordBox.KeyDown += SignUpConfirmPasswordBox_KeyDown;
        UpdateNeedHelpButtonText();
        ApplyEntitlementTierToPurchaseBadge();
        ApplyNetworkAwarePresentation();
    }

    /// <summary>
    /// Any value other than 1 reads as SignIn.
    /// </summary>
    public GuestAuthMode CurrentGuestAuthMode => _activeAuthTab == 1 ? GuestAuthMode.SignUp : GuestAuthMode.SignIn;

    /// <summary>
    /// The setter re-applies the layout using the last anonymous flag seen. Turning the layout off
    /// clears the one-shot flag, so turning it on again reselects the Sign Up tab.
    /// </summary>
    public bool UseOnboardingAuthLayout
    {
        get => _useOnboardingAuthLayout;
        set
        {
            _useOnboardingAuthLayout = value;

            if (!_useOnboardingAuthLayout)
            {
                _hasAppliedOnboardingDefaultGuestTab = false;
            }

            ApplyOnboardingGuestPresentation(_currentAuthIsAnonymous);
        }
    }

    public void ApplyAuthState(string? email, string? uid, bool isEmailVerified, bool isAnonymous)
    {
        var resolvedEmail = string.IsNullOrWhiteSpace(email) ? "Guest User" : email.Trim();
        var resolvedUid = string.IsNullOrWhiteSpace(uid) ? null : uid.Trim();
        _currentAuthIsAnonymous = isAnonymous;

        AccountSettingsTitleTextBlock.Text = resolvedEmail;

        // The optional avatar pair is styled only when both elements exist; if either is missing,
        // neither is touched.
        if (AccountSettingsAvatarBorderVisible != null && AccountSettingsAvatarGlyphVisible != null)
        {
            if (isAnonymous)
            {
                AccountSettingsAvatarBorderVisible.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 124, 124, 124));
                AccountSettingsAvatarGlyphVisible.FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe MDL2 Assets");
                AccountSettingsAvatarGlyphVisible.FontSize = 20;
                AccountSettingsAvatarGlyphVisible.FontWeight = Microsoft.UI.Text.FontWeights.Normal;
                AccountSettingsAvatarGlyphVisible.Text = "\uE77B";
            }
            else
            {
                AccountSettingsAvatarBorderVisible.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 53, 132, 228));
                AccountSettingsAvatarGlyphVisible.FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe UI");
                AccountSettingsAvatarGlyphVisible.FontSize = 20;
                AccountSettingsAvatarGlyphVisible.FontWeight = Microsoft.UI.Text.FontWeights.Bold;
                AccountSettingsAvatarGlyphVisible.Text = GetEmailInitial(resolvedEmail);
            }
        }

        if (AccountEmailTextBlock != null)
        {
            AccountEmailTextBlock.Text = resolvedEmail;
        }

        if (AccountTierTextBlock != null)
        {
            AccountTierTextBlock.Text = GetAccountTierText(isAnonymous);
        }

        if (SignInSignUpSection != null)
        {
            SignInSignUpSection.Visibility = isAnonymous ? Visibility.Visible : Visibility.Collapsed;
        }

        if (SecuritySection != null)
        {
            SecuritySection.Visibility = isAnonymous ? Visibility.Collapsed : Visibility.Visible;
        }

        if (PurchasesSection != null)
        {
            PurchasesSection.Visibility = isAnonymous ? Visibility.Collapsed : Visibility.Visible;
        }

        if (AccountActionsSection != null)
        {
            AccountActionsSection.Visibility = isAnonymous ? Visibility.Collapsed : Visibility.Visible;
        }

        if (VerificationWarningSection != null)
        {
            VerificationWarningSection.Visibility = (!isAnonymous && !isEmailVerified)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // Uses the same condition as the warning section, so the send button and its separator
        // appear only for a signed-in, unverified user.
        var verificationRowVisibility = (!isAnonymous && !isEmailVerified)
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (SendVerificationButton != null) SendVerificationButton.Visibility = verificationRowVisibility;
        if (VerifySeparator != null) VerifySeparator.Visibility = verificationRowVisibility;

        if (AccountSettingsVerificationTextBlock != null)
        {
            AccountSettingsVerificationTextBlock.Text = "Email not verified";
        }

        if (VerificationDot != null)
        {
            VerificationDot.Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 245, 158, 11));
        }

        // This avatar is styled on every call, with text for guests too, unlike the optional pair
        // above, which uses a glyph for guests.
        AccountSettingsAvatarBorder.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 53, 132, 228));
        AccountSettingsAvatarGlyph.FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe UI");
        AccountSettingsAvatarGlyph.FontSize = 20;
        AccountSettingsAvatarGlyph.FontWeight = Microsoft.UI.Text.FontWeights.Bold;
        AccountSettingsAvatarGlyph.Text = isAnonymous ? "G" : GetEmailInitial(resolvedEmail);

        // The uid is compared before _currentUid is overwritten. For example, switching from "u1"
        // to a guest stores an empty string and clears the loaded flag, so signing back in as "u1"
        // fetches its devices again.
        var normalizedUid = string.IsNullOrWhiteSpace(resolvedUid) ? string.Empty : resolvedUid.Trim();
        if (!string.Equals(normalizedUid, _currentUid, StringComparison.Ordinal))
        {
            _hasLoadedDevicesForCurrentSession = false;
        }

        _currentUid = normalizedUid;

        // Both tasks are discarded rather than awaited. LoadDevicesAsync catches its own
        // exceptions and resets the busy state in its finally block.
        if (!isAnonymous && _isInternetAvailable && !_hasLoadedDevicesForCurrentSession)
        {
            _ = LoadDevicesAsync(false);
            _ = _entitlementService.RefreshEntitlementIfStaleAsync();
        }

        // These run after _currentAuthIsAnonymous is set so the tier texts use the new state.
        // Network presentation runs last so newly shown controls get the right enabled state.
        ApplyEntitlementTierToPurchaseBadge();
        ApplyOnboardingGuestPresentation(isAnonymous);
        ApplyNetworkAwarePresentation();
    }

    /// <summary>
    /// The flat onboarding look applies only when the layout flag is on and the user is a guest, so
    /// a signed-in user always sees the bordered card.
    /// </summary>
    private void ApplyOnboardingGuestPresentation(bool isAnonymous)
    {
        var showOnboardingLayout = _useOnboardingAuthLayout && isAnonymous;

        if (MainSettingsPanel != null)
        {
            // MaxWidth is 600 in both cases. Onboarding uses MinWidth 500 with no minimum height,
            // while the normal card uses no minimum width with MinHeight 360.
            MainSettingsPanel.MaxWidth = 600;
            MainSettingsPanel.MinWidth = showOnboardingLayout ? 500 : 0;
            MainSettingsPanel.MinHeight = showOnboardingLayout ? 0 : 360;
        }

        if (ProfileHeaderRow != null)
        {
            ProfileHeaderRow.Visibility = showOnboardingLayout ? Visibility.Collapsed : Visibility.Visible;
        }

        if (ProfileHeaderSeparator != null)
        {
            ProfileHeaderSeparator.Visibility = showOnboardingLayout ? Visibility.Collapsed : Visibility.Visible;
        }

        if (SettingsCardBorder != null)
        {
            SettingsCardBorder.Background = showOnboardingLayout
                ? new SolidColorBrush(Microsoft.UI.Colors.Transparent)
                : new SolidColorBrush(Microsoft.UI.Colors.White);
            SettingsCardBorder.BorderThickness = showOnboardingLayout ? new Thickness(0) : new Thickness(1);
            SettingsCardBorder.Padding = showOnboardingLayout ? new Thickness(0) : new Thickness(14, 8, 14, 14);
            SettingsCardBorder.CornerRadius = showOnboardingLayout ? new CornerRadius(0) : new CornerRadius(12);
        }

        // Selects Sign Up once per onboarding showing, and the flag below re-arms this as soon as
        // the layout stops applying.
        if (showOnboardingLayout && !_hasAppliedOnboardingDefaultGuestTab)
        {
            SwitchAuthTab(1);
            _hasAppliedOnboardingDefaultGuestTab = true;
        }

        if (!showOnboardingLayout)
        {
            _hasAppliedOnboardingDefaultGuestTab = false;
        }
    }

    /// <summary>
    /// The singletons hold references to these handlers, so they are detached here. This handler
    /// also removes itself, so it runs at most once.
    /// </summary>
    private void AccountSettingsView_Unloaded(object sender, RoutedEventArgs e)
    {
        _entitlementService.EntitlementChanged -= OnEntitlementChanged;
        _networkConditionMonitor.PropertyChanged -= NetworkConditionMonitor_PropertyChanged;
        Unloaded -= AccountSettingsView_Unloaded;
    }

    /// <summary>
    /// A null argument or a blank property name is treated as a change to every property and falls
    /// through. Only a named property other than IsNetworkAvailable is ignored.
    /// </summary>
    private void NetworkConditionMonitor_PropertyChanged(object? sender, PropertyChangedEventArgs? e)
    {
        if (e != null && !string.IsNullOrWhiteSpace(e.PropertyName) &&
            e.PropertyName != nameof(NetworkConditionMonitor.IsNetworkAvailable))
        {
            return;
        }

        // Without a dispatcher queue the update runs on the calling thread; otherwise it is queued
        // so that control changes happen on the view's thread.
        if (DispatcherQueue == null)
        {
            ApplyNetworkAwarePresentation();
            return;
        }

        _ = DispatcherQueue.TryEnqueue(() =>
        {
            ApplyNetworkAwarePresentation();
        });
    }

    private void ApplyNetworkAwarePresentation()
    {
        // A null monitor counts as online.
        _isInternetAvailable = _networkConditionMonitor?.IsNetworkAvailable ?? true;
        var isOffline = !_isInternetAvailable;

        if (OfflineBannerBorder != null)
        {
            OfflineBannerBorder.Visibility = isOffline ? Visibility.Visible : Visibility.Collapsed;
        }

        if (DevicesOfflineBannerBorder != null)
        {
            DevicesOfflineBannerBorder.Visibility = isOffline ? Visibility.Visible : Visibility.Collapsed;
        }

        // Guests still need the network to submit auth requests — dim + disable
        // their forms when offline so they can't generate dead form submissions.
        if (SignInSignUpSection != null)
        {
            SignInSignUpSection.Opacity = _isInternetAvailable ? 1d : 0.45d;
        }

        // These inputs are only disabled, not dimmed one by one, because the whole section's
        // opacity is already lowered above.
        if (SignInTabButton != null) SignInTabButton.IsEnabled = _isInternetAvailable;
        if (SignUpTabButton != null) SignUpTabButton.IsEnabled = _isInternetAvailable;
        if (SignInEmailTextBox != null) SignInEmailTextBox.IsEnabled = _isInternetAvailable;
        if (SignInPasswordBox != null) SignInPasswordBox.IsEnabled = _isInternetAvailable;
        if (ForgotPasswordButton != null) ForgotPasswordButton.IsEnabled = _isInternetAvailable;
        if (SignInButton != null) SignInButton.IsEnabled = _isInternetAvailable;
        if (SignUpEmailTextBox != null) SignUpEmailTextBox.IsEnabled = _isInternetAvailable;
        if (SignUpPasswordBox != null) SignUpPasswordBox.IsEnabled = _isInternetAvailable;
        if (SignUpConfirmPasswordBox != null) SignUpConfirmPasswordBox.IsEnabled = _isInternetAvailable;
        if (SignUpButton != null) SignUpButton.IsEnabled = _isInternetAvailable;

        // Signed-in account buttons are both disabled and dimmed to 0.45 while offline.
        SetInternetRequiredControlState(SendVerificationButton, _isInternetAvailable);
        SetInternetRequiredControlState(ManageDevicesButton, _isInternetAvailable);
        SetInternetRequiredControlState(SignOutButton, _isInternetAvailable);
        SetInternetRequiredControlState(DeleteAccountButton, _isInternetAvailable);

        UpdateDevicePanelInteractivity();
    }

    private static void SetInternetRequiredControlState(Control? control, bool isInternetAvailable)
    {
        if (control == null)
        {
            return;
        }

        control.IsEnabled = isInternetAvailable;
        control.Opacity = isInternetAvailable ? 1d : 0.45d;
    }

    /// <summary>
    /// A busy panel disables the refresh button and list but keeps full opacity, while offline both
    /// disables and dims them. For example, busy and online gives IsEnabled false with Opacity 1.
    /// </summary>
    private void UpdateDevicePanelInteractivity()
    {
        var devicePanelControlsEnabled = !_isDevicePanelBusy && _isInternetAvailable;
        if (RefreshDevicesButton != null)
        {
            RefreshDevicesButton.IsEnabled = devicePanelControlsEnabled;
            RefreshDevicesButton.Opacity = _isInternetAvailable ? 1d : 0.45d;
        }

        if (DevicesListView != null)
        {
            DevicesListView.IsEnabled = devicePanelControlsEnabled;
            DevicesListView.Opacity = _isInternetAvailable ? 1d : 0.45d;
        }
    }

    /// <summary>
    /// Uses the same marshalling pattern as the network handler, because the service raises this
    /// event without arguments and the badge must be updated on the view's thread.
    /// </summary>
    private void OnEntitlementChanged()
    {
        if (DispatcherQueue == null)
        {
            ApplyEntitlementTierToPurchaseBadge();
            return;
        }

        _ = DispatcherQueue.TryEnqueue(() =>
        {
            ApplyEntitlementTierToPurchaseBadge();
        });
    }

    /// <summary>
    /// The badge background has three states (full access, resolved without full access, not yet
    /// resolved), while the text colour has two (full access or not). The account tier line is
    /// refreshed here too, so it follows entitlement changes.
    /// </summary>
    private void ApplyEntitlementTierToPurchaseBadge()
    {
        var hasFullAccess = _entitlementService.HasFullAccess;
        var isEntitlementResolved = _entitlementService.IsEntitlementResolved;
        var isAnonymous = _currentAuthIsAnonymous;

        if (PurchaseTierTextBlock != null && PurchaseTierBadgeBorder != null)
        {
            PurchaseTierTextBlock.Text = GetPurchaseTierText(isAnonymous);
            PurchaseTierTextBlock.Foreground = hasFullAccess
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 28, 78, 55))
                : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 107, 114, 128));
            PurchaseTierBadgeBorder.Background = hasFullAccess
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 220, 252, 231))
                : isEntitlementResolved
                    ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 243, 244, 246))
                    : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 254, 249, 195));
        }

        if (AccountTierTextBlock != null)
        {
            AccountTierTextBlock.Text = GetAccountTierText(isAnonymous);
        }
    }

    /// <summary>
    /// Precedence is guest, then unresolved, then full or free. The unresolved wording depends on
    /// whether the initializer reports itself available.
    /// </summary>
    private string GetAccountTierText(bool isAnonymous)
    {
        if (isAnonymous)
        {
            return "Guest Account";
        }

        if (!_entitlementService.IsEntitlementResolved)
        {
            return FirebaseInitializer.IsAvailable ? "Checking Account..." : "Account Check Offline";
        }

        return _entitlementService.HasFullAccess
            ? "Full Access Account"
            : "Free Account";
    }

    /// <summary>
    /// Follows the same precedence as GetAccountTierText, but returns the shorter labels used
    /// inside the badge.
    /// </summary>
    private string GetPurchaseTierText(bool isAnonymous)
    {
        if (isAnonymous)
        {
            return "Guest";
        }

        if (!_entitlementService.IsEntitlementResolved)
        {
            return FirebaseInitializer.IsAvailable ? "Syncing..." : "Sync Offline";
        }

        return _entitlementService.HasFullAccess ? "Full Access" : "Free";
    }

    /// <summary>
    /// Returns "A" for a blank email or the placeholder text. Otherwise it takes the first
    /// character after trimming and upper-cases it invariantly, so " bob@x" gives "B".
    /// </summary>
    private static string GetEmailInitial(string? email)
    {
        if (string.IsNullOrWhiteSpace(email) || email == "(email unavailable)")
        {
            return "A";
        }

        var trimmed = email.Trim();
        return char.ToUpperInvariant(trimmed[0]).ToString();
    }

    public void ShowMainPanel()
    {
        if (MainSettingsPanel != null)
        {
            MainSettingsPanel.Visibility = Visibility.Visible;
        }

        if (DevicesPanel != null)
        {
            DevicesPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Closes the status bar, returns to the main panel and clears all five guest fields. Tab
    /// selection and the onboarding flags are left as they are.
    /// </summary>
    public void ResetTransientGuestAuthUiState()
    {
        if (DeviceStatusInfoBar != null)
        {
            DeviceStatusInfoBar.IsOpen = false;
        }

        ShowMainPanel();

        // Also clear in-memory guest form text when onboarding is reopened.
        if (SignInEmailTextBox != null)
        {
            SignInEmailTextBox.Text = string.Empty;
        }

        if (SignInPasswordBox != null)
        {
            SignInPasswordBox.Password = string.Empty;
        }

        if (SignUpEmailTextBox != null)
        {
            SignUpEmailTextBox.Text = string.Empty;
        }

        if (SignUpPasswordBox != null)
        {
            SignUpPasswordBox.Password = string.Empty;
        }

        if (SignUpConfirmPasswordBox != null)
        {
            SignUpConfirmPasswordBox.Password = string.Empty;
        }
    }

    /// <summary>
    /// Each time the panel opens while online, the loaded flag is cleared and a fresh load starts.
    /// While offline, the previous list stays in place.
    /// </summary>
    public void ShowDevicesPanel()
    {
        if (MainSettingsPanel != null)
        {
            MainSettingsPanel.Visibility = Visibility.Collapsed;
        }

        if (DevicesPanel != null)
        {
            DevicesPanel.Visibility = Visibility.Visible;
        }

        if (_isInternetAvailable)
        {
            _hasLoadedDevicesForCurrentSession = false;
            _ = LoadDevicesAsync(false);
        }
    }

    /// <summary>
    /// Repeats the offline check that already disables the button, so a click that gets through
    /// while offline raises nothing.
    /// </summary>
    private void ManageDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInternetAvailable)
        {
            return;
        }

        ManageDevicesRequested?.Invoke(this, EventArgs.Empty);
    }

    private void SendVerificationButton_Click(object sender, RoutedEventArgs e)
    {
        SendVerificationRequested?.Invoke(this, EventArgs.Empty);
    }

    private void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        SignOutRequested?.Invoke(this, EventArgs.Empty);
    }

    private void DeleteAccountButton_Click(object sender, RoutedEventArgs e)
    {
        DeleteAccountRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sends the email and password exactly as typed, without trimming or validation, so checks are
    /// left to the event handler.
    /// </summary>
    private void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        var email = SignInEmailTextBox?.Text ?? string.Empty;
        var password = SignInPasswordBox?.Password ?? string.Empty;
        SignInRequested?.Invoke(this, (email, password));
    }

    private void SignUpButton_Click(object sender, RoutedEventArgs e)
    {
        var email = SignUpEmailTextBox?.Text ?? string.Empty;
        var password = SignUpPasswordBox?.Password ?? string.Empty;
        SignUpRequested?.Invoke(this, (email, password));
    }

    /// <summary>
    /// Always reads the sign-in email box, whichever tab is active.
    /// </summary>
    private void ForgotPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        var email = SignInEmailTextBox?.Text ?? string.Empty;
        ForgotPasswordRequested?.Invoke(this, email);
    }

    private void SignInPasswordBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            SignInButton_Click(sender, e);
        }
    }

    /// <summary>
    /// Enter moves focus to the confirm box instead of submitting, so sign-up is only submitted
    /// from the confirm box or the button.
    /// </summary>
    private void SignUpPasswordBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            SignUpConfirmPasswordBox?.Focus(FocusState.Programmatic);
        }
    }

    private void SignUpConfirmPasswordBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            SignUpButton_Click(sender, e);
        }
    }

    private void SignInTabButton_Click(object sender, RoutedEventArgs e)
    {
        SwitchAuthTab(0);
    }

    private void SignUpTabButton_Click(object sender, RoutedEventArgs e)
    {
        SwitchAuthTab(1);
    }

    /// <summary>
    /// New brushes are created on every call, and the inactive label uses the same colour at alpha
    /// 128. GuestAuthModeChanged fires even when the tab does not change, including the onboarding
    /// default switch.
    /// </summary>
    private void SwitchAuthTab(int tabIndex)
    {
        _activeAuthTab = tabIndex;

        // Toggle panel visibility
        if (SignInPanel != null) SignInPanel.Visibility = tabIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (SignUpPanel != null) SignUpPanel.Visibility = tabIndex == 1 ? Visibility.Visible : Visibility.Collapsed;

        // Toggle highlight pills
        if (SignInHighlightPill != null) SignInHighlightPill.Visibility = tabIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (SignUpHighlightPill != null) SignUpHighlightPill.Visibility = tabIndex == 1 ? Visibility.Visible : Visibility.Collapsed;

        // Toggle tab label foreground
        var activeBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 43, 66, 166));
        var inactiveBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(128, 43, 66, 166));
        if (SignInTabButton != null) SignInTabButton.Foreground = tabIndex == 0 ? activeBrush : inactiveBrush;
        if (SignUpTabButton != null) SignUpTabButton.Foreground = tabIndex == 1 ? activeBrush : inactiveBrush;

        UpdateNeedHelpButtonText();
        GuestAuthModeChanged?.Invoke(this, CurrentGuestAuthMode);
    }

    private void UpdateNeedHelpButtonText()
    {
        if (NeedHelpButton == null)
        {
            return;
        }

        NeedHelpButton.Content = _activeAuthTab == 1
            ? "Need Help Creating Account? Contact Developer"
            : "Need Help Signing In? Contact Developer";
    }

    /// <summary>
    /// The email line comes from the active tab's box, trimmed, or "Not provided" when blank. The
    /// launcher's result is not checked, so nothing happens in the view if no mail client opens.
    /// </summary>
    private async void NeedHelpButton_Click(object sender, RoutedEventArgs e)
    {
        var typedEmail = _activeAuthTab == 1
            ? SignUpEmailTextBox?.Text ?? string.Empty
            : SignInEmailTextBox?.Text ?? string.Empty;

        var maskedEmail = string.IsNullOrWhiteSpace(typedEmail)
            ? "Not provided"
            : typedEmail.Trim();

        var modeLabel = _activeAuthTab == 1 ? "Create Account" : "Sign In";
        // Subject and body are escaped so that spaces, the pipe separators and newlines stay
        // intact inside the mailto query string.
        var subject = Uri.EscapeDataString("ASTB Prep Auth Help | Windows | " + modeLabel);
        var body = Uri.EscapeDataString(
            "Hello ASTB Prep Team,\n\n" +
            "I am having trouble signing in or creating my account.\n\n" +
            "What happened:\n" +
            "[Please describe what you tried and what happened.]\n\n" +
            "---\n" +
            "Platform: Windows\n" +
            "Auth Mode: " + modeLabel + "\n" +
            "Entered Email: " + maskedEmail + "\n" +
            "---");
        var mailtoUri = new Uri($"mailto:{AuthSupportEmail}?subject={subject}&body={body}");

        await Launcher.LaunchUriAsync(mailtoUri);
    }

    /// <summary>
    /// The clipboard is written before the null check, so the copy still happens when the feedback
    /// icon or button is missing.
    /// </summary>
    private void CopySupportEmailButton_Click(object sender, RoutedEventArgs e)
    {
        var data = new DataPackage();
        data.SetText(AuthSupportEmail);
        Clipboard.SetContent(data);

        // Brief checkmark feedback: swap to green check for 1.5s then back to copy icon
        if (CopyEmailIcon == null || CopySupportEmailButton == null)
        {
            return;
        }

        CopyEmailIcon.Glyph = "\uE73E"; // Check mark
        CopyEmailIcon.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 22, 163, 74));
        // Disabling the button while the confirmation shows stops a second click from starting an
        // overlapping timer.
        CopySupportEmailButton.IsEnabled = false;

        // The queued lambda waits 1500 ms and then resumes on the dispatcher to restore the copy
        // glyph, its colour and the button.
        DispatcherQueue.TryEnqueue(async () =>
        {
            await Task.Delay(1500);
            if (CopyEmailIcon != null)
            {
                CopyEmailIcon.Glyph = "\uE8C8"; // Copy glyph
                CopyEmailIcon.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 156, 163, 175));
            }
            if (CopySupportEmailButton != null)
            {
                CopySupportEmailButton.IsEnabled = true;
            }
        });
    }

    /// <summary>
    /// Passes true so both the success and failure messages appear in the status bar after a manual
    /// refresh.
    /// </summary>
    private async void RefreshDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInternetAvailable)
        {
            ShowDeviceStatus("No internet connection. Device actions are unavailable.", true);
            return;
        }

        await LoadDevicesAsync(true);
    }

    /// <summary>
    /// Acts only when every check passes: online, sender is a Button whose Tag is a non-blank
    /// string, the id is in the lookup, it is not this device, and it is still active. Only then
    /// does it ask for confirmation.
    /// </summary>
    private async void DeactivateDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInternetAvailable)
        {
            ShowDeviceStatus("No internet connection. Device actions are unavailable.", true);
            return;
        }

        if (sender is not Button deactivateButton ||
            deactivateButton.Tag is not string deviceId ||
            string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        if (!_registeredDeviceLookup.TryGetValue(deviceId, out var selectedDevice))
        {
            return;
        }

        if (string.Equals(selectedDevice.DeviceId, _deviceManagementService.CurrentDeviceId, StringComparison.Ordinal))
        {
            return;
        }

        if (!selectedDevice.IsActive)
        {
            return;
        }

        var confirmed = await ConfirmDeviceDeactivationAsync(selectedDevice.DeviceName, selectedDevice.Platform);
        if (!confirmed)
        {
            return;
        }

        // The reload inside sets and clears the busy state itself, and this finally block clears
        // it again so the panel is re-enabled even if the service call throws.
        SetDeviceLoadingState(true);
        try
        {
            var result = await _deviceManagementService.DeactivateDeviceAsync(deviceId);
            ShowDeviceStatus(result.UserMessage, !result.IsSuccess);

            if (result.IsSuccess)
            {
                // Reloads with false so the deactivation message stays in the status bar instead
                // of being replaced by "Device list refreshed."
                await LoadDevicesAsync(false);
            }
        }
        finally
        {
            SetDeviceLoadingState(false);
        }
    }

    /// <summary>
    /// With a blank uid it makes no service call, empties the list and shows "(0/3)". A failed
    /// fetch keeps the previous rows and lookup but resets the count to "(0/3)". The flag controls
    /// both the success and failure messages.
    /// </summary>
    private async Task LoadDevicesAsync(bool showStatusOnFailure)
    {
        if (_isLoadingDevices)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_currentUid))
        {
            _registeredDeviceLookup.Clear();
            DevicesListView.ItemsSource = null;
            NoDevicesTextBlock.Visibility = Visibility.Visible;
            UpdateDeviceCountDisplay(Array.Empty<DeviceManagementService.RegisteredDevice>());
            return;
        }

        _isLoadingDevices = true;
        SetDeviceLoadingState(true);
        try
        {
            // The null-forgiving operator relies on the blank check above, which returns before
            // this point for null or empty uids.
            var devices = await _deviceManagementService.GetRegisteredDevicesAsync(_currentUid!);
            _registeredDeviceLookup.Clear();
            // If two devices share an id, the later one wins in the lookup, although both still
            // get rows.
            foreach (var device in devices.Where(d => !string.IsNullOrWhiteSpace(d.DeviceId)))
            {
                _registeredDeviceLookup[device.DeviceId] = device;
            }

            var rows = BuildDeviceRows(devices);
            DevicesListView.ItemsSource = rows;
            NoDevicesTextBlock.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateDeviceCountDisplay(devices);
            _hasLoadedDevicesForCurrentSession = true;

            if (showStatusOnFailure)
            {
                ShowDeviceStatus("Device list refreshed.", false);
            }
        }
        catch (Exception)
        {
            if (showStatusOnFailure)
            {
                ShowDeviceStatus("Could not load registered devices right now.", true);
            }

            UpdateDeviceCountDisplay(Array.Empty<DeviceManagementService.RegisteredDevice>());
        }
        finally
        {
            SetDeviceLoadingState(false);
            _isLoadingDevices = false;
        }
    }

    /// <summary>
    /// Example: a device with a blank name, id "d1", platform " Windows ", model "X" and no
    /// last-active time gets DisplayName "d1", DetailsLine "Windows • X", and a last-seen line
    /// based on its registration time.
    /// </summary>
    private List<DeviceListRow> BuildDeviceRows(IReadOnlyList<DeviceManagementService.RegisteredDevice> devices)
    {
        var list = new List<DeviceListRow>();
        var currentDeviceId = _deviceManagementService.CurrentDeviceId;

        foreach (var device in devices)
        {
            var displayName = string.IsNullOrWhiteSpace(device.DeviceName) ? device.DeviceId : device.DeviceName.Trim();
            var platform = string.IsNullOrWhiteSpace(device.Platform) ? "Unknown Platform" : device.Platform.Trim();
            var model = string.IsNullOrWhiteSpace(device.DeviceModel) ? string.Empty : $" • {device.DeviceModel.Trim()}";
            var detailsLine = $"{platform}{model}";

            DateTimeOffset? lastSeen = device.LastActiveUtc ?? device.RegisteredAtUtc;
            // The "g" format gives the short date and short time in the current culture, after
            // conversion to local time, and the line is empty when neither timestamp exists.
            var lastSeenLine = lastSeen == null
                ? string.Empty
                : $"Last active: {lastSeen.Value.LocalDateTime:g}";

            var isCurrentDevice = string.Equals(device.DeviceId, currentDeviceId, StringComparison.Ordinal);
            var actionLabel = isCurrentDevice
                ? (device.IsActive ? "This Device" : "This Device (Inactive)")
                : (device.IsActive ? "Deactivate" : "Inactive");

            list.Add(new DeviceListRow
            {
                DeviceId = device.DeviceId,
                DisplayName = displayName,
                DetailsLine = detailsLine,
                LastSeenLine = lastSeenLine,
                ActionLabel = actionLabel,
                CanDeactivate = !isCurrentDevice && device.IsActive
            });
        }

        return list;
    }

    /// <summary>
    /// The dialog's default button is Cancel, so pressing Enter does not deactivate. XamlRoot must
    /// be set for a WinUI dialog to show, and only the primary button returns true.
    /// </summary>
    private async Task<bool> ConfirmDeviceDeactivationAsync(string? deviceName, string? platform)
    {
        var safeName = string.IsNullOrWhiteSpace(deviceName) ? "this device" : deviceName.Trim();
        var safePlatform = string.IsNullOrWhiteSpace(platform) ? string.Empty : $" ({platform.Trim()})";

        var confirmDialog = new ContentDialog
        {
            Title = "Deactivate Device",
            Content = $"Deactivate {safeName}{safePlatform}? This will sign out that device and free one device slot.",
            PrimaryButtonText = "Deactivate",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        confirmDialog.XamlRoot = XamlRoot;

        var dialogResult = await confirmDialog.ShowAsync();
        return dialogResult == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Feeds the busy flag into UpdateDevicePanelInteractivity so the refresh button and list are
    /// disabled while the ring and loading stack are shown.
    /// </summary>
    private void SetDeviceLoadingState(bool isLoading)
    {
        _isDevicePanelBusy = isLoading;
        UpdateDevicePanelInteractivity();

        DevicesLoadingProgressRing.IsActive = isLoading;
        DevicesLoadingStack.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Blank messages are ignored, so an empty UserMessage from the service leaves the status bar
    /// unchanged.
    /// </summary>
    private void ShowDeviceStatus(string message, bool isError)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        DeviceStatusInfoBar.Title = isError ? "Device Error" : "Device Management";
        DeviceStatusInfoBar.Message = message;
        DeviceStatusInfoBar.Severity = isError
            ? InfoBarSeverity.Error
            : InfoBarSeverity.Informational;
        DeviceStatusInfoBar.IsOpen = true;
    }

    /// <summary>
    /// Counts the records whose IsActive is set; for example, three devices with two active show
    /// "(2/3)". The denominator 3 is a literal, and the failure paths pass an empty array, which
    /// shows "(0/3)".
    /// </summary>
    private void UpdateDeviceCountDisplay(IReadOnlyList<DeviceManagementService.RegisteredDevice> devices)
    {
        if (DeviceCountTextBlock == null)
        {
            return;
        }

        var activeDevices = 0;
        foreach (var device in devices)
        {
            if (device.IsActive)
                activeDevices++;
        }

        // Device count badge shows active devices only in (x/3).
        DeviceCountTextBlock.Text = $"({activeDevices}/3)";
    }
}
