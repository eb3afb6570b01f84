/*
 * Runs a first-run onboarding flow as a state machine (welcome, four feature-tour pages, account
 * prompt, user agreement, menu tooltip, completed), and afterwards decides whether an
 * authentication gate should block a signed-out user. StartOnboardingAsync must be called first.
 * It subscribes to AuthService, records launch metadata, classifies the user and restores a
 * half-finished run from the persisted state string. Every transition goes through
 * SetCurrentState, which persists the state, updates the active and gate flags and raises
 * StateChanged. Flags live in LocalSettings when that is reachable, otherwise in a JSON file
 * guarded by a lock. The gate reason and the authenticated-before flag are read from AuthService's
 * own store instead.
 */
using System.Text.Json;
using Windows.ApplicationModel;
using Windows.Storage;
using QuadeLia.Services;

namespace QuadeLia.Services
{
    public sealed class OnboardingManager
    {
        /// <summary>
        /// Keys into the settings store. The last two are read and written only through AuthService
        /// rather than this class's own store, so both classes see the same values.
        /// </summary>
        private const string HAS_LAUNCHED_BEFORE_KEY = "hasLaunchedBefore";
        private const string USER_AGREEMENT_KEY = "UserAgreement";
        private const string LAST_SEEN_APP_VERSION_KEY = "lastSeenAppVersion";
        private const string HAS_SEEN_NAV_TUTORIAL_KEY = "hasSeenNavigationTutorial";
        private const string HAS_COMPLETED_ONBOARDING_KEY = "hasCompletedOnboarding";
        private const string ONBOARDING_INTERRUPTED_STATE_KEY = "onboardingInterruptedAtState";
        private const string HAS_AUTH_WITH_ACCOUNT_BEFORE_KEY = "hasAuthenticatedWithAccountBefore";
        private const string AUTH_GATE_REASON_KEY = "authenticationGateReason";

        /// <summary>
        /// Lazily created singleton instance, built on first access to Instance.
        /// </summary>
        private static OnboardingManager? _instance;
        private static readonly object SyncRoot = new();

        public static OnboardingManager Instance
        {
            get
            {
                // The check outside the lock skips locking once the instance exists; the ??=
                // inside the lock makes two threads that both pass this check still build only one
                // instance.
                if (_instance == null)
                {
                    lock (SyncRoot)
                    {
                        _instance ??= new OnboardingManager();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Decided once in the constructor. Every read, write and remove branches on it, so the two
        /// backends never mix within one instance.
        /// </summary>
        private readonly bool _isApplicationDataAvailable;
        private readonly ApplicationDataContainer? _localSettings;
        private readonly string _settingsFilePath;
        /// <summary>
        /// Guards _fileBasedSettings and the JSON file writes; only taken on the file backend.
        /// </summary>
        private readonly object _fileLock = new();
        /// <summary>
        /// Ordinal comparer: keys that differ only in case are separate entries.
        /// </summary>
        private readonly Dictionary<string, string> _fileBasedSettings =
            new(StringComparer.Ordinal);

        private readonly AuthService _authService;
        /// <summary>
        /// Prevents adding the AuthStateChanged handler twice when StartOnboardingAsync runs more
        /// than once.
        /// </summary>
        private bool _isAuthStateSubscribed;
        /// <summary>
        /// Set at the end of StartOnboardingAsync. Auth events arriving earlier are ignored, so
        /// they can't advance a state that hasn't been restored yet.
        /// </summary>
        private bool _hasStarted;

        private OnboardingState _currentState = OnboardingState.NotStarted;
        private OnboardingUserType _userType = OnboardingUserType.NewUser;
        private bool _isOnboardingActive;
        private bool _isAuthenticationGateActive;
        /// <summary>
        /// Zero-based tour page, kept in 0..3 by SetCurrentState and left unchanged by the states
        /// after the tour.
        /// </summary>
        private int _currentFeatureTourPage;

        public event Action? StateChanged;

        public OnboardingState CurrentState => _currentState;
        public OnboardingUserType CurrentUserType => _userType;
        public bool IsOnboardingActive => _isOnboardingActive;
        public bool IsAuthenticationGateActive => _isAuthenticationGateActive;
        /// <summary>
        /// Read from AuthService's store on every access rather than cached, so a reason that
        /// AuthService writes (device removal, account deletion) takes effect at once.
        /// </summary>
        public AuthenticationGateReason CurrentAuthenticationGateReason =>
            ParseAuthenticationGateReason(_authService.ReadSettingAsString(AUTH_GATE_REASON_KEY));
        public int CurrentFeatureTourPage => _currentFeatureTourPage;

        /// <summary>
        /// When LocalSettings is reachable it returns early, leaving the file path unset and the
        /// file unloaded. Otherwise it creates the settings folder under the user's application
        /// data directory (no effect if it exists) and loads any saved values.
        /// </summary>
        private OnboardingManager()
        {
            _authService = AuthService.Instance;
            _isApplicationDataAvailable = CheckApplicationDataAvailable();
            if (_isApplicationDataAvailable)
            {
                _localSettings = ApplicationData.Current.LocalSettings;
                return;
            }

            var appDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "EvveRa");
            Directory.CreateDirectory(appDataFolder);
            _settingsFilePath = Path.Combine(appDataFolder, "onboarding_settings.json");
            LoadSettingsFromFile();
        }

        /// <summary>
        /// UpdateLaunchMetadata must run before DetectUserType: it stores the current version when
        /// none is recorded, so the comparison then finds them equal instead of treating an empty
        /// record as a version change. If onboarding isn't marked complete, a persisted state
        /// resumes where it stopped; a missing, unreadable or "completed" record restarts at
        /// welcome. All work is synchronous and a completed task is returned.
        /// </summary>
        public Task StartOnboardingAsync()
        {
            SubscribeToAuthState();
            UpdateLaunchMetadata();
            _userType = DetectUserType();

            if (!ReadBooleanSetting(HAS_COMPLETED_ONBOARDING_KEY, false))
            {
                var recoveredState = RecoverInterruptedState();
                if (recoveredState.HasValue && recoveredState.Value != OnboardingState.Completed)
                {
                    SetCurrentState(recoveredState.Value,
                        GetRecoveredFeatureTourPage(recoveredState.Value));
                }
                else
                {
                    SetCurrentState(OnboardingState.ShowingWelcome, preserveFeaturePage: 0);
                }
            }
            else
            {
                SetCurrentState(OnboardingState.Completed, preserveFeaturePage: 0);
            }

            // Set only after the state is restored. SetCurrentState has already raised
            // StateChanged, and the extra raise below lets subscribers see _hasStarted and
            // _userType in their final form.
            _hasStarted = true;
            RaiseStateChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Moves one step forward. Every branch goes through SetCurrentState, so persistence, gate
        /// evaluation and StateChanged follow each step.
        /// </summary>
        public void AdvanceToNextState()
        {
            switch (_currentState)
            {
                case OnboardingState.NotStarted:
                    SetCurrentState(OnboardingState.ShowingWelcome, preserveFeaturePage: 0);
                    break;

                case OnboardingState.ShowingWelcome:
                    SetCurrentState(OnboardingState.ShowingFeatureTour, preserveFeaturePage: 0);
                    break;

                case OnboardingState.ShowingFeatureTour:
                    // Pages run 0..3: page 2 advances to page 3, and advancing from page 3 leaves
                    // the tour for the account prompt with the page kept at 3.
                    if (_currentFeatureTourPage < 3)
                    {
                        SetCurrentState(OnboardingState.ShowingFeatureTour,
                            preserveFeaturePage: _currentFeatureTourPage + 1);
                    }
                    else
                    {
                        SetCurrentState(OnboardingState.ShowingAccountPrompt,
                            preserveFeaturePage: _currentFeatureTourPage);
                    }
                    break;

                case OnboardingState.ShowingAccountPrompt:
                    // The account prompt is a hard stop: without a non-anonymous account with a
                    // non-blank email this call does nothing. AuthService_AuthStateChanged calls
                    // back here once the sign-in arrives.
                    if (!IsSignedInWithEmail())
                    {
                        return;
                    }

                    // Steps already done are skipped: an accepted agreement or a seen tutorial
                    // jumps past its screen, possibly straight to Completed.
                    if (!HasAcceptedUserAgreement())
                    {
                        SetCurrentState(OnboardingState.ShowingUserAgreement,
                            preserveFeaturePage: _currentFeatureTourPage);
                    }
                    else if (!HasSeenNavigationTutorial())
                    {
                        SetCurrentState(OnboardingState.ShowingMenuTooltip,
                            preserveFeaturePage: _currentFeatureTourPage);
                    }
                    else
                    {
                        SetCurrentState(OnboardingState.Completed,
                            preserveFeaturePage: _currentFeatureTourPage);
                    }
                    break;

                case OnboardingState.ShowingUserAgreement:
                    if (!HasSeenNavigationTutorial())
                    {
                        SetCurrentState(OnboardingState.ShowingMenuTooltip,
                            preserveFeaturePage: _currentFeatureTourPage);
                    }
                    else
                    {
                        SetCurrentState(OnboardingState.Completed,
                            preserveFeaturePage: _currentFeatureTourPage);
                    }
                    break;

                case OnboardingState.ShowingMenuTooltip:
                    // The flag is written before the transition so it is stored by the time
                    // Completed is persisted and StateChanged fires.
                    SetSetting(HAS_SEEN_NAV_TUTORIAL_KEY, bool.TrueString);
                    SetCurrentState(OnboardingState.Completed,
                        preserveFeaturePage: _currentFeatureTourPage);
                    break;

                // Completed and any unlisted state stay where they are.
                case OnboardingState.Completed:
                default:
                    break;
            }
        }

        /// <summary>
        /// Ignored outside the tour and on page 0, so the page never drops below zero.
        /// </summary>
        public void GoToPreviousTourPageIfPossible()
        {
            if (_currentState != OnboardingState.ShowingFeatureTour)
            {
                return;
            }

            if (_currentFeatureTourPage <= 0)
            {
                return;
            }

            SetCurrentState(OnboardingState.ShowingFeatureTour,
                preserveFeaturePage: _currentFeatureTourPage - 1);
        }

        /// <summary>
        /// The acceptance is stored whatever the current state is, but the flow only advances when
        /// the agreement screen is showing.
        /// </summary>
        public void AcceptUserAgreementAndContinue()
        {
            SetSetting(USER_AGREEMENT_KEY, "1");
            if (_currentState == OnboardingState.ShowingUserAgreement)
            {
                AdvanceToNextState();
            }
        }

        /// <summary>
        /// Unlike the ShowingMenuTooltip branch of AdvanceToNextState, this completes onboarding
        /// from whatever state is current.
        /// </summary>
        public void CompleteMenuTooltip()
        {
            SetSetting(HAS_SEEN_NAV_TUTORIAL_KEY, bool.TrueString);
            SetCurrentState(OnboardingState.Completed,
                preserveFeaturePage: _currentFeatureTourPage);
        }

        /// <summary>
        /// Recomputes the gate, for example after AuthService has written a new gate reason, and
        /// notifies subscribers even when nothing changed.
        /// </summary>
        public void RefreshGateState()
        {
            EvaluateAuthenticationGateState();
            RaiseStateChanged();
        }

        private void SubscribeToAuthState()
        {
            if (_isAuthStateSubscribed)
            {
                return;
            }

            _authService.AuthStateChanged += AuthService_AuthStateChanged;
            _isAuthStateSubscribed = true;
        }

        /// <summary>
        /// Does nothing before StartOnboardingAsync has finished. On the account prompt with a
        /// completed sign-in, AdvanceToNextState does the raising; in every other case only the
        /// gate is re-evaluated.
        /// </summary>
        private void AuthService_AuthStateChanged()
        {
            if (!_hasStarted)
            {
                return;
            }

            if (_currentState == OnboardingState.ShowingAccountPrompt && IsSignedInWithEmail())
            {
                AdvanceToNextState();
                return;
            }

            EvaluateAuthenticationGateState();
            RaiseStateChanged();
        }

        /// <summary>
        /// The page is clamped to 0..3 on the tour, reset on welcome and kept otherwise; for
        /// example, preserveFeaturePage 5 on the tour stores 3.
        /// </summary>
        private void SetCurrentState(OnboardingState newState, int preserveFeaturePage)
        {
            _currentState = newState;
            if (_currentState == OnboardingState.ShowingFeatureTour)
            {
                _currentFeatureTourPage = Math.Max(0, Math.Min(3, preserveFeaturePage));
            }
            else if (_currentState == OnboardingState.ShowingWelcome)
            {
                _currentFeatureTourPage = 0;
            }

            PersistInterruptedStateIfNeeded();
            // Must be set before EvaluateAuthenticationGateState, which turns the gate off while
            // onboarding is active.
            _isOnboardingActive = _currentState != OnboardingState.Completed;
            if (_currentState == OnboardingState.Completed)
            {
                // Once written, later StartOnboardingAsync calls go straight to Completed, and the
                // gate can activate for a signed-out user.
                SetSetting(HAS_COMPLETED_ONBOARDING_KEY, bool.TrueString);
            }

            EvaluateAuthenticationGateState();
            RaiseStateChanged();
        }

        /// <summary>
        /// Completed deletes the record so a restart doesn't resume. Every other state overwrites
        /// it with its serialized form.
        /// </summary>
        private void PersistInterruptedStateIfNeeded()
        {
            if (_currentState == OnboardingState.Completed)
            {
                RemoveSetting(ONBOARDING_INTERRUPTED_STATE_KEY);
                return;
            }

            SetSetting(ONBOARDING_INTERRUPTED_STATE_KEY,
                SerializeState(_currentState, _currentFeatureTourPage));
        }

        /// <summary>
        /// Returns null for a missing or blank record, or for one DeserializeState doesn't
        /// recognise.
        /// </summary>
        private OnboardingState? RecoverInterruptedState()
        {
            var raw = ReadSettingAsString(ONBOARDING_INTERRUPTED_STATE_KEY);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            return DeserializeState(raw);
        }

        /// <summary>
        /// Re-reads the same record to parse the page suffix: "showingFeatureTour:2" gives 2,
        /// "showingFeatureTour:9" gives 3 and "showingFeatureTour:x" gives 0.
        /// </summary>
        private int GetRecoveredFeatureTourPage(OnboardingState recoveredState)
        {
            if (recoveredState != OnboardingState.ShowingFeatureTour)
            {
                return 0;
            }

            var raw = ReadSettingAsString(ONBOARDING_INTERRUPTED_STATE_KEY);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return 0;
            }

            const string prefix = "showingFeatureTour:";
            if (!raw.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            var pageValue = raw[prefix.Length..];
            if (int.TryParse(pageValue, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int recoveredPage))
            {
                return Math.Max(0, Math.Min(3, recoveredPage));
            }

            return 0;
        }

        /// <summary>
        /// Only the tour state carries a page suffix. An enum value not listed here is written as
        /// notStarted.
        /// </summary>
        private static string SerializeState(OnboardingState state, int featureTourPage)
        {
            return state switch
            {
                OnboardingState.NotStarted => "notStarted",
                OnboardingState.ShowingWelcome => "showingWelcome",
                OnboardingState.ShowingFeatureTour => $"showingFeatureTour:{Math.Max(0, Math.Min(3, featureTourPage))}",
                OnboardingState.ShowingAccountPrompt => "showingAccountPrompt",
                OnboardingState.ShowingUserAgreement => "showingUserAgreement",
                OnboardingState.ShowingMenuTooltip => "showingMenuTooltip",
                OnboardingState.Completed => "completed",
                _ => "notStarted",
            };
        }

        /// <summary>
        /// Matching ignores case. Any tour record is accepted whatever its suffix, which
        /// GetRecoveredFeatureTourPage parses separately; unknown strings give null.
        /// </summary>
        private static OnboardingState? DeserializeState(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            if (string.Equals(raw, "notStarted", StringComparison.OrdinalIgnoreCase))
            {
                return OnboardingState.NotStarted;
            }

            if (string.Equals(raw, "showingWelcome", StringComparison.OrdinalIgnoreCase))
            {
                return OnboardingState.ShowingWelcome;
            }

            if (raw.StartsWith("showingFeatureTour:", StringComparison.OrdinalIgnoreCase))
            {
                return OnboardingState.ShowingFeatureTour;
            }

            if (string.Equals(raw, "showingAccountPrompt", StringComparison.OrdinalIgnoreCase))
            {
                return OnboardingState.ShowingAccountPrompt;
            }

            if (string.Equals(raw, "showingUserAgreement", StringComparison.OrdinalIgnoreCase))
            {
                return OnboardingState.ShowingUserAgreement;
            }

            if (string.Equals(raw, "showingMenuTooltip", StringComparison.OrdinalIgnoreCase))
            {
                return OnboardingState.ShowingMenuTooltip;
            }

            if (string.Equals(raw, "completed", StringComparison.OrdinalIgnoreCase))
            {
                return OnboardingState.Completed;
            }

            return null;
        }

        /// <summary>
        /// Gate rule: the gate is off during onboarding. It is also off when signed in with an
        /// email, which additionally deletes a stored reason so that reason no longer reads as
        /// present. Otherwise the gate is on if onboarding was completed, an account was used
        /// before, or AuthService stored a reason.
        /// </summary>
        private void EvaluateAuthenticationGateState()
        {
            if (_isOnboardingActive)
            {
                _isAuthenticationGateActive = false;
                return;
            }

            if (IsSignedInWithEmail())
            {
                _isAuthenticationGateActive = false;
                if (CurrentAuthenticationGateReason != AuthenticationGateReason.None)
                {
                    _authService.RemoveSetting(AUTH_GATE_REASON_KEY);
                }
                return;
            }

            // Example: signed out, onboarding done, no account ever used and no reason stored
            // gives an active gate, because completedOnboarding alone is enough.
            var completedOnboarding = ReadBooleanSetting(HAS_COMPLETED_ONBOARDING_KEY, false);
            var authenticatedBefore = _authService.ReadBooleanSetting(HAS_AUTH_WITH_ACCOUNT_BEFORE_KEY, false);
            var hasReason = CurrentAuthenticationGateReason != AuthenticationGateReason.None;
            _isAuthenticationGateActive = completedOnboarding || authenticatedBefore || hasReason;
        }

        /// <summary>
        /// Has side effects. A signed-in returning user records the authenticated-before flag in
        /// AuthService's store, and a version change stores the new version, so
        /// ExistingUserNewVersion is returned once per change.
        /// </summary>
        private OnboardingUserType DetectUserType()
        {
            var completedOnboarding = ReadBooleanSetting(HAS_COMPLETED_ONBOARDING_KEY, false);
            if (!completedOnboarding)
            {
                return OnboardingUserType.NewUser;
            }

            if (IsSignedInWithEmail())
            {
                _authService.SetSetting(HAS_AUTH_WITH_ACCOUNT_BEFORE_KEY, bool.TrueString);
                return OnboardingUserType.AuthenticatedReturning;
            }

            var currentVersion = ResolveCurrentAppVersion();
            var lastSeenVersion = ReadSettingAsString(LAST_SEEN_APP_VERSION_KEY);
            if (!string.IsNullOrWhiteSpace(currentVersion) &&
                !string.Equals(currentVersion, lastSeenVersion, StringComparison.Ordinal))
            {
                SetSetting(LAST_SEEN_APP_VERSION_KEY, currentVersion);
                return OnboardingUserType.ExistingUserNewVersion;
            }

            return OnboardingUserType.ExistingUserReturning;
        }

        /// <summary>
        /// Marks the first launch and seeds the last-seen version only when none is stored, leaving
        /// version-change detection to DetectUserType.
        /// </summary>
        private void UpdateLaunchMetadata()
        {
            if (!ReadBooleanSetting(HAS_LAUNCHED_BEFORE_KEY, false))
            {
                SetSetting(HAS_LAUNCHED_BEFORE_KEY, bool.TrueString);
            }

            var currentVersion = ResolveCurrentAppVersion();
            if (!string.IsNullOrWhiteSpace(currentVersion) &&
                string.IsNullOrWhiteSpace(ReadSettingAsString(LAST_SEEN_APP_VERSION_KEY)))
            {
                SetSetting(LAST_SEEN_APP_VERSION_KEY, currentVersion);
            }
        }

        /// <summary>
        /// Anonymous sessions never count, even if an email is present; a whitespace-only email
        /// counts as signed out.
        /// </summary>
        private bool IsSignedInWithEmail()
        {
            if (_authService.IsAnonymous)
            {
                return false;
            }

            var email = (_authService.CurrentEmail ?? string.Empty).Trim();
            return !string.IsNullOrWhiteSpace(email);
        }

        /// <summary>
        /// Accepts the "1" written by AcceptUserAgreementAndContinue and other integer spellings of
        /// one, such as "01" or " +1 ". Anything else, including null, is false.
        /// </summary>
        private bool HasAcceptedUserAgreement()
        {
            var raw = ReadSettingAsString(USER_AGREEMENT_KEY);
            if (string.Equals(raw, "1", StringComparison.Ordinal))
            {
                return true;
            }

            return int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var legacyValue) && legacyValue == 1;
        }

        private bool HasSeenNavigationTutorial()
        {
            return ReadBooleanSetting(HAS_SEEN_NAV_TUTORIAL_KEY, false);
        }

        /// <summary>
        /// Formats the package version as Major.Minor.Build.Revision. If reading the package
        /// identity throws, it falls back to the assembly version and then to "1.0.0".
        /// </summary>
        private static string ResolveCurrentAppVersion()
        {
            try
            {
                var version = Package.Current.Id.Version;
                return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
            }
            catch
            {
                var assemblyVersion = typeof(OnboardingManager).Assembly.GetName().Version;
                return assemblyVersion?.ToString() ?? "1.0.0";
            }
        }

        /// <summary>
        /// Trimmed and compared case-insensitively. Blank or unrecognised text gives None, so such
        /// a value never activates the gate on its own.
        /// </summary>
        private AuthenticationGateReason ParseAuthenticationGateReason(string? raw)
        {
            var value = (raw ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return AuthenticationGateReason.None;
            }

            if (string.Equals(value, "accountDeleted", StringComparison.OrdinalIgnoreCase))
            {
                return AuthenticationGateReason.AccountDeleted;
            }

            if (string.Equals(value, "deviceDeactivated", StringComparison.OrdinalIgnoreCase))
            {
                return AuthenticationGateReason.DeviceDeactivated;
            }

            if (string.Equals(value, "loggedOut", StringComparison.OrdinalIgnoreCase))
            {
                return AuthenticationGateReason.LoggedOut;
            }

            return AuthenticationGateReason.None;
        }

        /// <summary>
        /// Touches LocalSettings once; any exception selects the file backend for the life of the
        /// instance.
        /// </summary>
        private bool CheckApplicationDataAvailable()
        {
            try
            {
                _ = ApplicationData.Current.LocalSettings;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries bool.TryParse first ("true" or "False" in any case), then integers as non-zero:
        /// "0" is false and "2" is true. Blank or other text such as "yes" returns defaultValue.
        /// </summary>
        private bool ReadBooleanSetting(string key, bool defaultValue)
        {
            var raw = ReadSettingAsString(key);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return defaultValue;
            }

            if (bool.TryParse(raw, out var parsedBool))
            {
                return parsedBool;
            }

            if (int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var parsedInt))
            {
                return parsedInt != 0;
            }

            return defaultValue;
        }

        /// <summary>
        /// LocalSettings holds objects, so a value stored there as bool or int is turned into text
        /// before the parsers see it.
        /// </summary>
        private string? ReadSettingAsString(string key)
        {
            if (_isApplicationDataAvailable)
            {
                if (_localSettings!.Values.TryGetValue(key, out var raw))
                {
                    return ConvertSettingValueToString(raw);
                }
                return null;
            }

            lock (_fileLock)
            {
                return _fileBasedSettings.TryGetValue(key, out var value) ? value : null;
            }
        }

        /// <summary>
        /// A bool becomes "True" or "False" and an int uses invariant culture, matching what
        /// bool.TryParse and int.TryParse accept.
        /// </summary>
        private static string? ConvertSettingValueToString(object? rawValue)
        {
            if (rawValue == null)
            {
                return null;
            }

            if (rawValue is string text)
            {
                return text;
            }

            if (rawValue is bool boolValue)
            {
                return boolValue ? bool.TrueString : bool.FalseString;
            }

            if (rawValue is int intValue)
            {
                return intValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            return rawValue.ToString();
        }

        /// <summary>
        /// On the file backend each write rewrites the whole JSON file inside the lock, so the file
        /// follows the dictionary.
        /// </summary>
        private void SetSetting(string key, string value)
        {
            if (_isApplicationDataAvailable)
            {
                _localSettings!.Values[key] = value;
                return;
            }

            lock (_fileLock)
            {
                _fileBasedSettings[key] = value;
                SaveSettingsToFile();
            }
        }

        /// <summary>
        /// Skips the file rewrite when the key wasn't present.
        /// </summary>
        private void RemoveSetting(string key)
        {
            if (_isApplicationDataAvailable)
            {
                _localSettings!.Values.Remove(key);
                return;
            }

            lock (_fileLock)
            {
                if (_fileBasedSettings.Remove(key))
                {
                    SaveSettingsToFile();
                }
            }
        }

        /// <summary>
        /// Called only from the constructor. A missing file, null JSON or any exception leaves the
        /// dictionary as it was; entries with blank keys are dropped.
        /// </summary>
        private void LoadSettingsFromFile()
        {
            try
            {
                if (!File.Exists(_settingsFilePath))
                {
                    return;
                }

                var json = File.ReadAllText(_settingsFilePath);
                var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                if (loaded == null)
                {
                    return;
                }

                _fileBasedSettings.Clear();
                foreach (var kvp in loaded)
                {
                    if (!string.IsNullOrWhiteSpace(kvp.Key))
                    {
                        _fileBasedSettings[kvp.Key] = kvp.Value;
                    }
                }
            }
            catch (Exception)
            {
                // Intentionally swallow load failures.
            }
        }

        /// <summary>
        /// The whole dictionary is serialized each time, so a failed write is made good by the next
        /// successful one.
        /// </summary>
        private void SaveSettingsToFile()
        {
            try
            {
                var json = JsonSerializer.Serialize(_fileBasedSettings, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                File.WriteAllText(_settingsFilePath, json);
            }
            catch (Exception)
            {
                // Intentionally swallow save failures.
            }
        }

        /// <summary>
        /// Handlers run in the multicast delegate's order. An exception from one is swallowed, but
        /// it stops the handlers after it for that raise.
        /// </summary>
        private void RaiseStateChanged()
        {
            try
            {
                StateChanged?.Invoke();
            }
            catch (Exception)
            {
                // Intentionally swallow UI subscriber errors.
            }
        }
    }
}
