/*
 * Hosts an account settings subview, carries out its requests through the shared auth service, and
 * redraws the subview from the resulting auth state. Loading subscribes to auth and network change
 * events, and unloading removes them and stops polling. Each path that can change auth state ends
 * in RefreshAuthUiAsync. That method works out which identity to show, pushes it to the subview,
 * starts or stops a four-second email verification poll, and re-raises the onboarding mode. Each
 * awaited request shows a busy state and reports its outcome in the info bar. The host follows
 * title, back button and onboarding mode through three events.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using QuadeLia.Services;
using QuadeLia.Services.Analytics;
using Windows.Foundation;

namespace QuadeLia.Views
{
    public sealed partial class AccountView : UserControl
    {
        /// <summary>
        /// Mode reported to the host, where None is used whenever the onboarding layout is off or
        /// the service is not anonymous.
        /// </summary>
        public enum OnboardingAuthMode
        {
            None,
            SignIn,
            SignUp
        }

        /// <summary>
        /// Captured once from the singleton in the constructor, so the event subscriptions below
        /// must be removed on Unloaded to keep the service's event from holding this control.
        /// </summary>
        private readonly AuthService _authService;
        private readonly NetworkConditionMonitor _networkConditionMonitor;
        /// <summary>
        /// Identity last seen while signed in with a non-blank email. It is shown as a fallback
        /// when the service later reports anonymous and has no last-known account email.
        /// </summary>
        private string _lastObservedSignedInEmail = string.Empty;
        private string _lastObservedSignedInUid = string.Empty;
        /// <summary>
        /// These flags make subscribe and unsubscribe idempotent, so a second Loaded without an
        /// Unloaded in between does not attach a handler twice.
        /// </summary>
        private bool _authStateSubscribed;
        private bool _networkStateSubscribed;
        /// <summary>
        /// Created lazily when polling first starts and set back to null when it stops, so each
        /// restart builds a fresh timer.
        /// </summary>
        private DispatcherQueueTimer? _emailVerificationPollingTimer;
        /// <summary>
        /// Blocks overlapping ticks, since one tick awaits network calls that can outlast the
        /// four-second interval.
        /// </summary>
        private bool _isEmailVerificationPollingInFlight;
        private bool _useOnboardingAuthLayout;
        private bool _lastObservedSignedInEmailVerified;

        public bool UseOnboardingAuthLayout
        {
            get => _useOnboardingAuthLayout;
            // Pushes the flag to the subview before ApplyPresentationMode, which reads the
            // subview's guest mode to pick the onboarding mode.
            set
            {
                _useOnboardingAuthLayout = value;
                SignedInSettingsView.UseOnboardingAuthLayout = value;
                ApplyPresentationMode();
            }
        }

        public event EventHandler<string>? PopupTitleChanged;
        public event EventHandler<bool>? BackButtonVisibilityChanged;
        public event EventHandler<OnboardingAuthMode>? OnboardingAuthModeChanged;

        public AccountView()
        {
            InitializeComponent();
            _authService = AuthService.Instance;
            _networkConditionMonitor = NetworkConditionMonitor.Instance;
            Loaded += AccountView_Loaded;
            Unloaded += AccountView_Unloaded;

            // Subview handlers are attached once per instance in the constructor rather than in
            // Loaded, so repeated load cycles do not duplicate them.
            SignedInSettingsView.SendVerificationRequested += SignedInSettingsView_SendVerificationRequested;
            SignedInSettingsView.SignOutRequested += SignedInSettingsView_SignOutRequested;
            SignedInSettingsView.DeleteAccountRequested += SignedInSettingsView_DeleteAccountRequested;
            SignedInSettingsView.ManageDevicesRequested += SignedInSettingsView_ManageDevicesRequested;
            SignedInSettingsView.SignInRequested += SignedInSettingsView_SignInRequested;
            SignedInSettingsView.SignUpRequested += SignedInSettingsView_SignUpRequested;
            SignedInSettingsView.ForgotPasswordRequested += SignedInSettingsView_ForgotPasswordRequested;
            SignedInSettingsView.GuestAuthModeChanged += SignedInSettingsView_GuestAuthModeChanged;
            // Assigning through the property rather than the field runs ApplyPresentationMode once
            // at construction, setting the initial width and progress ring alignment.
            UseOnboardingAuthLayout = false;
        }

        /// <summary>
        /// Returns from the devices panel, restoring the main panel margin of 8,6,8,12 that the
        /// devices panel replaces with 8,4,8,0.
        /// </summary>
        public void NavigateBack()
        {
            SignedInSettingsView.ShowMainPanel();
            AccountViewStackPanel.Margin = new Thickness(8, 6, 8, 12);
            PopupTitleChanged?.Invoke(this, "Account Settings");
            BackButtonVisibilityChanged?.Invoke(this, false);
        }

        public void ResetNavigation()
        {
            SignedInSettingsView.ShowMainPanel();
            AccountViewStackPanel.Margin = new Thickness(8, 6, 8, 12);
            PopupTitleChanged?.Invoke(this, "Account Settings");
            BackButtonVisibilityChanged?.Invoke(this, false);
        }

        /// <summary>
        /// Clearing the cached identity means the next refresh shows only what the service itself
        /// reports, rather than an identity seen earlier.
        /// </summary>
        public void ResetTransientAuthUiState()
        {
            StopEmailVerificationPolling();
            ClearLastObservedSignedInIdentity();
            if (StatusInfoBar != null)
            {
                StatusInfoBar.IsOpen = false;
            }

            SignedInSettingsView?.ResetTransientGuestAuthUiState();
        }

        /// <summary>
        /// Counterpart of NavigateBack, with a tighter margin, a different title and the back
        /// button shown.
        /// </summary>
        private void SignedInSettingsView_ManageDevicesRequested(object? sender, EventArgs e)
        {
            SignedInSettingsView.ShowDevicesPanel();
            AccountViewStackPanel.Margin = new Thickness(8, 4, 8, 0);
            PopupTitleChanged?.Invoke(this, "Manage Devices");
            BackButtonVisibilityChanged?.Invoke(this, true);
        }

        /// <summary>
        /// Subscribes before the first refresh, so an auth change raised during the awaited refresh
        /// still queues its own refresh.
        /// </summary>
        private async void AccountView_Loaded(object sender, RoutedEventArgs e)
        {
            SubscribeToAuthState();
            SubscribeToNetworkState();
            await RefreshAuthUiAsync(refreshVerificationState: true);
        }

        private void AccountView_Unloaded(object sender, RoutedEventArgs e)
        {
            UnsubscribeFromAuthState();
            UnsubscribeFromNetworkState();
            StopEmailVerificationPolling();
        }

        private void SubscribeToNetworkState()
        {
            if (_networkStateSubscribed)
                return;

            _networkConditionMonitor.PropertyChanged += NetworkConditionMonitor_PropertyChanged;
            _networkStateSubscribed = true;
        }

        private void UnsubscribeFromNetworkState()
        {
            if (!_networkStateSubscribed)
                return;

            _networkConditionMonitor.PropertyChanged -= NetworkConditionMonitor_PropertyChanged;
            _networkStateSubscribed = false;
        }

        /// <summary>
        /// A null args object or an empty property name means all properties changed, so both fall
        /// through to a refresh. For example, "IsNetworkAvailable" refreshes, while any other named
        /// property returns here.
        /// </summary>
        private void NetworkConditionMonitor_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e != null &&
                !string.IsNullOrWhiteSpace(e.PropertyName) &&
                e.PropertyName != nameof(NetworkConditionMonitor.IsNetworkAvailable))
            {
                return;
            }

            // The monitor may raise this off the UI thread, so the refresh is queued on this
            // control's dispatcher. Without a dispatcher it runs directly and its task is
            // discarded.
            if (DispatcherQueue != null)
            {
                DispatcherQueue.TryEnqueue(async () =>
                {
                    await RefreshAuthUiAsync(refreshVerificationState: false);
                });
            }
            else
            {
                _ = RefreshAuthUiAsync(refreshVerificationState: false);
            }
        }

        private void SubscribeToAuthState()
        {
            if (_authStateSubscribed)
                return;
            _authService.AuthStateChanged += AuthService_AuthStateChanged;
            _authStateSubscribed = true;
        }

        private void UnsubscribeFromAuthState()
        {
            if (!_authStateSubscribed)
                return;
            _authService.AuthStateChanged -= AuthService_AuthStateChanged;
            _authStateSubscribed = false;
        }

        /// <summary>
        /// Always marshalled to the dispatcher, because the refresh writes to UI elements.
        /// </summary>
        private void AuthService_AuthStateChanged()
        {
            DispatcherQueue.TryEnqueue(async () =>
            {
                await RefreshAuthUiAsync(refreshVerificationState: false);
            });
        }

        /// <summary>
        /// The identity to show comes from the first source that has a non-blank email: the current
        /// signed-in session, then the service's last-known account, then the cached identity, then
        /// the current email even while anonymous. If any of these is found while the service is
        /// anonymous, the view is still drawn as signed in. For example, if the service is
        /// anonymous with no last-known email and the cache holds an address, that address is shown
        /// as signed in.
        /// </summary>
        private async Task RefreshAuthUiAsync(bool refreshVerificationState)
        {
            // The forced verification check is only run for a non-anonymous session and only when
            // the caller asks. Load, a successful sign-in and a successful sign-up pass true.
            if (!_authService.IsAnonymous && refreshVerificationState)
            {
                await _authService.RefreshEmailVerificationStatusAsync(forceTokenRefresh: true);
            }

            var isAnonymous = _authService.IsAnonymous;
            var email = (_authService.CurrentEmail ?? string.Empty).Trim();
            var uid = (_authService.CurrentUid ?? string.Empty).Trim();
            var isEmailVerified = _authService.IsEmailVerified;

            // Only a non-anonymous session with an email updates the cache, so an anonymous report
            // alone never overwrites it.
            if (!isAnonymous && !string.IsNullOrWhiteSpace(email))
            {
                _lastObservedSignedInEmail = email;
                _lastObservedSignedInUid = uid;
                _lastObservedSignedInEmailVerified = isEmailVerified;
            }

            var lastKnownEmail = (_authService.LastKnownAccountEmail ?? string.Empty).Trim();
            var lastKnownUid = (_authService.LastKnownAccountUid ?? string.Empty).Trim();
            var lastKnownIsEmailVerified = _authService.LastKnownAccountIsEmailVerified;
            // Re-reads CurrentEmail and CurrentUid for use as the last fallback, after the
            // last-known account and the cache.
            var signedOutCurrentEmail = (_authService.CurrentEmail ?? string.Empty).Trim();
            var signedOutCurrentUid = (_authService.CurrentUid ?? string.Empty).Trim();

            // The cache is cleared only when no source names any account, so otherwise a cached
            // identity outlives an anonymous report.
            if (isAnonymous && string.IsNullOrWhiteSpace(lastKnownEmail) && string.IsNullOrWhiteSpace(signedOutCurrentEmail))
            {
                ClearLastObservedSignedInIdentity();
            }

            // The cache is checked before the current email, so it takes precedence when the
            // service has no last-known account.
            if (string.IsNullOrWhiteSpace(lastKnownEmail) && !string.IsNullOrWhiteSpace(_lastObservedSignedInEmail))
            {
                lastKnownEmail = _lastObservedSignedInEmail;
                lastKnownUid = _lastObservedSignedInUid;
                lastKnownIsEmailVerified = _lastObservedSignedInEmailVerified;
            }

            if (string.IsNullOrWhiteSpace(lastKnownEmail) && !string.IsNullOrWhiteSpace(signedOutCurrentEmail))
            {
                lastKnownEmail = signedOutCurrentEmail;
                lastKnownUid = signedOutCurrentUid;
                lastKnownIsEmailVerified = _authService.IsEmailVerified;
            }

            // The uid prefers the resolved last-known uid and falls back to the current uid when
            // that is blank. The result is cached so the next refresh resolves the same way.
            if (isAnonymous && !string.IsNullOrWhiteSpace(lastKnownEmail))
            {
                isAnonymous = false;
                email = lastKnownEmail;
                uid = ResolveFirstNonEmpty(lastKnownUid, uid);
                isEmailVerified = lastKnownIsEmailVerified;
                _lastObservedSignedInEmail = email;
                _lastObservedSignedInUid = uid;
                _lastObservedSignedInEmailVerified = isEmailVerified;
            }

            SignedInSettingsView.ApplyAuthState(
                email,
                uid,
                isEmailVerified,
                isAnonymous);

            // Polling is decided from the resolved values, not from raw service state. A cached
            // unverified identity therefore starts the timer, but the first tick stops it again if
            // the service itself still reports anonymous.
            UpdateEmailVerificationPollingState(isAnonymous, isEmailVerified);
            ApplyPresentationMode();
        }

        /// <summary>
        /// Layout and mode follow the service's raw IsAnonymous, not the resolved identity.
        /// MinWidth is 620 only in the onboarding guest layout and 0 otherwise.
        /// </summary>
        private void ApplyPresentationMode()
        {
            BusyProgressRing.HorizontalAlignment = HorizontalAlignment.Left;

            var useOnboardingGuestLayout = _useOnboardingAuthLayout && _authService.IsAnonymous;
            if (AccountViewStackPanel != null)
            {
                AccountViewStackPanel.MaxWidth = double.PositiveInfinity;
                AccountViewStackPanel.MinWidth = useOnboardingGuestLayout ? 620 : 0;
            }

            if (!_useOnboardingAuthLayout || !_authService.IsAnonymous)
            {
                OnboardingAuthModeChanged?.Invoke(this, OnboardingAuthMode.None);
                return;
            }

            // Any subview guest mode other than SignUp maps to SignIn.
            var mode = SignedInSettingsView.CurrentGuestAuthMode == AccountSettingsView.GuestAuthMode.SignUp
                ? OnboardingAuthMode.SignUp
                : OnboardingAuthMode.SignIn;

            OnboardingAuthModeChanged?.Invoke(this, mode);
        }

        /// <summary>
        /// These helpers raise a fixed mode regardless of layout or auth state, unlike
        /// ApplyPresentationMode.
        /// </summary>
        private void ShowOnboardingModeSelection()
        {
            OnboardingAuthModeChanged?.Invoke(this, OnboardingAuthMode.None);
        }

        private void ShowOnboardingSignIn()
        {
            OnboardingAuthModeChanged?.Invoke(this, OnboardingAuthMode.SignIn);
        }

        private void ShowOnboardingSignUp()
        {
            OnboardingAuthModeChanged?.Invoke(this, OnboardingAuthMode.SignUp);
        }

        /// <summary>
        /// Checks run in order: offline stops polling first, then an anonymous or verified state
        /// stops it. The null-conditional comparison is true only for a non-null monitor reporting
        /// false. When the network returns, the monitor handler refreshes and polling restarts
        /// here.
        /// </summary>
        private void UpdateEmailVerificationPollingState(bool isAnonymous, bool isEmailVerified)
        {
            if (_networkConditionMonitor?.IsNetworkAvailable == false)
            {
                StopEmailVerificationPolling();
                return;
            }

            if (isAnonymous || isEmailVerified)
            {
                StopEmailVerificationPolling();
                return;
            }

            // Without a dispatcher no timer can be created, so polling is simply not started.
            var queue = DispatcherQueue;
            if (queue == null)
            {
                return;
            }

            if (_emailVerificationPollingTimer == null)
            {
                _emailVerificationPollingTimer = queue.CreateTimer();
                _emailVerificationPollingTimer.Interval = TimeSpan.FromSeconds(4);
                _emailVerificationPollingTimer.Tick += EmailVerificationPollingTimer_Tick;
            }

            // Start is called only when the timer is idle, so frequent refreshes do not keep
            // resetting the four-second countdown.
            if (!_emailVerificationPollingTimer.IsRunning)
            {
                _emailVerificationPollingTimer.Start();
            }
        }

        /// <summary>
        /// Unhooks Tick and drops the timer so it cannot fire into this control again. It also
        /// clears the in-flight flag so a later timer is not blocked.
        /// </summary>
        private void StopEmailVerificationPolling()
        {
            if (_emailVerificationPollingTimer == null)
            {
                return;
            }

            _emailVerificationPollingTimer.Stop();
            _emailVerificationPollingTimer.Tick -= EmailVerificationPollingTimer_Tick;
            _emailVerificationPollingTimer = null;
            _isEmailVerificationPollingInFlight = false;
        }

        /// <summary>
        /// Each tick skips while an earlier check is still running, and stops polling once the
        /// service reports anonymous or verified. After a check it refreshes the UI, which stops
        /// polling through UpdateEmailVerificationPollingState once verification succeeds.
        /// </summary>
        private async void EmailVerificationPollingTimer_Tick(
            DispatcherQueueTimer sender,
            object args)
        {
            if (_isEmailVerificationPollingInFlight)
            {
                return;
            }

            if (_authService.IsAnonymous || _authService.IsEmailVerified)
            {
                StopEmailVerificationPolling();
                return;
            }

            try
            {
                _isEmailVerificationPollingInFlight = true;
                // The periodic check runs with forceTokenRefresh false. Only explicit refreshes
                // such as load, sign-in and sign-up pass true.
                await _authService.RefreshEmailVerificationStatusAsync(forceTokenRefresh: false);
                await RefreshAuthUiAsync(refreshVerificationState: false);
            }
            catch
            {
                // Best effort polling.
            }
            finally
            {
                _isEmailVerificationPollingInFlight = false;
            }
        }

        /// <summary>
        /// Disabling the whole subview while a request is awaited keeps a second request from
        /// starting.
        /// </summary>
        private void SetBusyState(bool isBusy)
        {
            SignedInSettingsView.IsEnabled = !isBusy;
            BusyProgressRing.IsActive = isBusy;
            BusyProgressRing.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A blank message is ignored, leaving any earlier status in place.
        /// </summary>
        private void ShowStatus(string message, bool isError = false)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            StatusInfoBar.Title = isError ? "Account Error" : "Account";
            StatusInfoBar.Message = message;
            StatusInfoBar.Severity = isError ? InfoBarSeverity.Error : InfoBarSeverity.Success;
            StatusInfoBar.IsOpen = true;
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, or empty when all are blank. For example,
        /// ("", " u1 ") gives "u1".
        /// </summary>
        private static string ResolveFirstNonEmpty(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return string.Empty;
        }

        private void ClearLastObservedSignedInIdentity()
        {
            _lastObservedSignedInEmail = string.Empty;
            _lastObservedSignedInUid = string.Empty;
            _lastObservedSignedInEmailVerified = false;
        }

        /// <summary>
        /// On success the token is force-refreshed here, so the UI refresh that follows passes
        /// false to avoid a second forced check.
        /// </summary>
        private async void SignedInSettingsView_SendVerificationRequested(object? sender, EventArgs e)
        {
            try
            {
                SetBusyState(true);
                var result = await _authService.SendAccountVerificationEmailAsync();
                ShowStatus(result.UserMessage, isError: !result.IsSuccess);

                if (result.IsSuccess)
                {
                    await _authService.RefreshEmailVerificationStatusAsync(forceTokenRefresh: true);
                    await RefreshAuthUiAsync(refreshVerificationState: false);
                }
            }
            finally
            {
                SetBusyState(false);
            }
        }

        /// <summary>
        /// Retries the final sync until it succeeds or the user chooses to sign out anyway. "Try
        /// Again" is the default close button and loops back to another sync attempt, while the
        /// primary button breaks out with saved false. The cache is cleared only on a successful
        /// sign-out, so a failed one keeps the identity on screen.
        /// </summary>
        private async void SignedInSettingsView_SignOutRequested(object? sender, EventArgs e)
        {
            try
            {
                SetBusyState(true);

                bool saved;
                while (!(saved = await ProgressSyncManager.Instance.FinalSyncBeforeSignOutAsync()))
                {
                    if (!await ConfirmSignOutWithUnsavedProgressAsync()) continue;
                    break;
                }

                var result = await _authService.SignOutAsync(saved);
                if (result.IsSuccess)
                {
                    ClearLastObservedSignedInIdentity();
                }
                ShowStatus(result.UserMessage, isError: !result.IsSuccess);
                await RefreshAuthUiAsync(refreshVerificationState: false);
            }
            finally
            {
                SetBusyState(false);
            }
        }

        /// <summary>
        /// Only the primary button counts as consent. Closing the dialog by any other means returns
        /// false and the caller retries the sync.
        /// </summary>
        private async Task<bool> ConfirmSignOutWithUnsavedProgressAsync()
        {
            var dialog = new ContentDialog
            {
                Content = "Some recent progress isn't saved to your account yet. Connect and try again, or sign out anyway.",
                PrimaryButtonText = "Sign Out Anyway",
                CloseButtonText = "Try Again",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };

            var result = await dialog.ShowAsync();
            return result == ContentDialogResult.Primary;
        }

        /// <summary>
        /// Confirmation is asked before the busy state, and cancelling returns without touching the
        /// service.
        /// </summary>
        private async void SignedInSettingsView_DeleteAccountRequested(object? sender, EventArgs e)
        {
            var shouldDelete = await ConfirmDeleteAccountAsync();
            if (!shouldDelete)
                return;

            try
            {
                SetBusyState(true);
                var result = await _authService.DeleteAccountAsync();
                if (result.IsSuccess)
                {
                    ClearLastObservedSignedInIdentity();
                }
                ShowStatus(result.UserMessage, isError: !result.IsSuccess);
                await RefreshAuthUiAsync(refreshVerificationState: false);
            }
            finally
            {
                SetBusyState(false);
            }
        }

        private async Task<bool> ConfirmDeleteAccountAsync()
        {
            var dialog = new ContentDialog
            {
                Title = "Delete Account",
                Content = "This will permanently delete your account and cloud data. This action cannot be undone.",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };

            var result = await dialog.ShowAsync();
            return result == ContentDialogResult.Primary;
        }

        /// <summary>
        /// These codes are treated as local validation failures and are left out of the sign-in
        /// failure analytics.
        /// </summary>
        private static bool IsLocalValidationAuthCode(string? errorCode)
        {
            return errorCode == "invalid_email"
                || errorCode == "missing_password"
                || errorCode == "missing_api_key";
        }

        /// <summary>
        /// Matches on the trimmed, upper-cased code, and a null code becomes empty and maps to
        /// "unknown". For example, " invalid_password " gives "auth_wrong_password". Upper-case
        /// "INVALID_EMAIL" is not matched by the case-sensitive local check above, so it is
        /// reported.
        /// </summary>
        private static string SignInFailedAnalyticsCode(string? errorCode) =>
            (errorCode ?? "").Trim().ToUpperInvariant() switch
            {
                "EMAIL_NOT_FOUND" => "auth_user_not_found",
                "INVALID_PASSWORD" => "auth_wrong_password",
                "INVALID_LOGIN_CREDENTIALS" => "auth_invalid_credential",
                "USER_DISABLED" => "auth_user_disabled",
                "INVALID_EMAIL" => "auth_invalid_email",
                "TOO_MANY_ATTEMPTS_TRY_LATER" => "auth_too_many_requests",
                "NETWORK" => "auth_network_error",
                "TIMEOUT" => "timeout",
                "PARSE_ERROR" => "unknown",
                "SIGNIN_EXCEPTION" => "unknown",
                _ => "unknown",
            };

        /// <summary>
        /// Analytics calls are not awaited and their tasks are discarded. The forced verification
        /// check runs only after a successful sign-in.
        /// </summary>
        private async void SignedInSettingsView_SignInRequested(object? sender, (string Email, string Password) credentials)
        {
            try
            {
                SetBusyState(true);
                var result = await _authService.SignInWithEmailPasswordAsync(credentials.Email, credentials.Password);
                if (result.IsSuccess)
                {
                    _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                        "sign_in",
                        new()
                        {
                            ["method"] = "email",
                            ["is_new_account"] = false,
                        });
                }
                else if (!IsLocalValidationAuthCode(result.ErrorCode))
                {
                    _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                        "sign_in_failed",
                        new()
                        {
                            ["method"] = "email",
                            ["error_code"] = SignInFailedAnalyticsCode(result.ErrorCode),
                        });
                }
                ShowStatus(result.UserMessage, isError: !result.IsSuccess);
                await RefreshAuthUiAsync(refreshVerificationState: result.IsSuccess);
            }
            finally
            {
                SetBusyState(false);
            }
        }

        /// <summary>
        /// The confirm password is read from the subview's box and compared ordinally, so case
        /// matters. A missing box counts as empty, and a mismatch returns before the busy state and
        /// before any service call. The UI is refreshed only after a successful sign-up.
        /// </summary>
        private async void SignedInSettingsView_SignUpRequested(object? sender, (string Email, string Password) credentials)
        {
            var confirmPassword = SignedInSettingsView.SignUpConfirmPasswordBox?.Password ?? string.Empty;
            if (!string.Equals(credentials.Password, confirmPassword, StringComparison.Ordinal))
            {
                ShowStatus("Passwords do not match.", isError: true);
                return;
            }

            try
            {
                SetBusyState(true);
                var result = await _authService.SignUpWithEmailPasswordAsync(credentials.Email, credentials.Password);
                ShowStatus(result.UserMessage, isError: !result.IsSuccess);
                if (result.IsSuccess)
                {
                    await RefreshAuthUiAsync(refreshVerificationState: true);
                }
            }
            finally
            {
                SetBusyState(false);
            }
        }

        /// <summary>
        /// A blank email is rejected locally, so no reset request is sent.
        /// </summary>
        private async void SignedInSettingsView_ForgotPasswordRequested(object? sender, string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                ShowStatus("Enter your email first, then tap Forgot Password.", isError: true);
                return;
            }

            try
            {
                SetBusyState(true);
                var result = await _authService.SendPasswordResetEmailAsync(email);
                ShowStatus(result.UserMessage, isError: !result.IsSuccess);
            }
            finally
            {
                SetBusyState(false);
            }
        }

        /// <summary>
        /// Uses the same gate as ApplyPresentationMode. Outside the onboarding guest layout, guest
        /// mode changes are ignored, and any mode other than SignUp is reported as SignIn.
        /// </summary>
        private void SignedInSettingsView_GuestAuthModeChanged(object? sender, AccountSettingsView.GuestAuthMode mode)
        {
            if (!_useOnboardingAuthLayout || !_authService.IsAnonymous)
            {
                return;
            }

            OnboardingAuthModeChanged?.Invoke(
                this,
                mode == AccountSettingsView.GuestAuthMode.SignUp
                    ? OnboardingAuthMode.SignUp
                    : OnboardingAuthMode.SignIn);
        }
    }
}
