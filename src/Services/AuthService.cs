/*
 * Signs the app's user in to Firebase Authentication through its REST endpoints: anonymous
 * sign-up, email/password creation, sign-in and linking, token refresh, verification and
 * password-reset mail, and account deletion through Cloud Functions. Credentials live in one of
 * three key/value stores chosen at construction: packaged local settings with DPAPI-protected
 * tokens, a DPAPI-encrypted JSON file, or an injected dictionary. Each flow captures an
 * AccountSessionTracker snapshot first and writes only if that snapshot is still current. After an
 * email login, CompletePostEmailAuthSetupAsync runs profile, user document, entitlement, device
 * and progress steps in order, and falls back to an anonymous session when device registration is
 * refused or progress cannot switch.
 */
using Microsoft.UI.Xaml.Controls;
using QuadeLia.Services;
using QuadeLia.Services.FullTestSession;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Services;
using Sentry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace QuadeLia.Services
{
    /// <summary>
    /// Internal authentication service backed by Firebase Authentication.
    /// </summary>
    public sealed class AuthService
    {
        #region Constants
        /// <summary>
        /// IsTokenRefreshRequired asks for a refresh once the current time is inside this window
        /// before the stored expiry. For example, a token expiring at 12:00 UTC is refreshed by any
        /// call made from 11:55 UTC on.
        /// </summary>
        private static readonly TimeSpan TOKEN_REFRESH_SAFETY_WINDOW = TimeSpan.FromMinutes(5);
        private static readonly Regex EMAIL_ADDRESS_REGEX = new Regex(@"^[^\s@]+@[^\s@]+\.[^\s@]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Every DPAPI Protect and Unprotect call here passes these entropy bytes, for both the
        /// token settings and the settings file. Data protected with one entropy value unprotects
        /// only with the same value. If it changes, the existing file fails with a
        /// CryptographicException, and LoadSettingsFromFile then purges the file.
        /// </summary>
        private static readonly byte[] DPAPI_ENTROPY = Encoding.UTF8.GetBytes("EvveRa.AuthService.SecureSettings.v1");
        /// <summary>
        /// These are the setting keys for the persisted session. IsTokenSetting sends only the ID
        /// token and refresh token keys to the protected token store. Every other key goes straight
        /// into the local settings values, or into the encrypted file.
        /// </summary>
        private const string ID_TOKEN_KEY = "firebaseIdToken";
        private const string REFRESH_TOKEN_KEY = "firebaseRefreshToken";
        private const string UID_KEY = "firebaseUid";
        private const string ID_TOKEN_EXPIRES_AT_UTC_KEY = "firebaseIdTokenExpiresAtUtc";
        private const string EMAIL_KEY = "firebaseEmail";
        private const string IS_ANONYMOUS_KEY = "firebaseIsAnonymous";
        private const string EMAIL_VERIFIED_KEY = "firebaseEmailVerified";
        private const string LAST_KNOWN_ACCOUNT_EMAIL_KEY = "lastKnownAccountEmail";
        private const string LAST_KNOWN_ACCOUNT_UID_KEY = "lastKnownAccountUid";
        private const string LAST_KNOWN_ACCOUNT_EMAIL_VERIFIED_KEY = "lastKnownAccountEmailVerified";
        private const string AUTHENTICATION_GATE_REASON_KEY = "authenticationGateReason";
        private const string HAS_AUTHENTICATED_WITH_ACCOUNT_BEFORE_KEY = "hasAuthenticatedWithAccountBefore";
        /// <summary>
        /// When this settings key holds a value, ResolveFirebaseWebApiKey uses it before either
        /// environment variable.
        /// </summary>
        private const string LOCAL_SETTINGS_WEB_API_KEY = "firebaseWebApiKey";
        private const string FIREBASE_WEB_API_KEY_ENV = "FIREBASE_WEB_API_KEY";
        private const string FIREBASE_API_KEY_ENV = "FIREBASE_API_KEY";
        private const string FIREBASE_PROJECT_ID_ENV = "FIREBASE_PROJECT_ID";
        /// <summary>
        /// ResolveFirebaseWebApiKey returns this value last, when neither the settings store nor
        /// the environment gives a key.
        /// </summary>
        private const string DEFAULT_FIREBASE_WEB_API_KEY = "YOUR_FIREBASE_WEB_API_KEY";
        /// <summary>
        /// Folder used by unpackaged runs, under local application data for the current files and
        /// under roaming application data for the second legacy path.
        /// </summary>
        private const string UNPACKAGED_SETTINGS_FOLDER_NAME = "EvveRa";
        private const string SECURE_SETTINGS_FILE_NAME = "auth_settings.dat";
        /// <summary>
        /// The legacy file is plaintext JSON. TryMigrateAndDeleteLegacyPlaintextSettings reads it
        /// only for two non-secret flags and then deletes it.
        /// </summary>
        private const string LEGACY_SETTINGS_FILE_NAME = "auth_settings.json";
        /// <summary>
        /// Identity Toolkit REST endpoints. BuildEndpointWithApiKey appends "?key=" and the escaped
        /// API key to each one. The sign-up endpoint serves two requests: a body with only
        /// returnSecureToken gives an anonymous user, and a body with email and password creates an
        /// email account.
        /// </summary>
        private const string SIGN_IN_WITH_PASSWORD_ENDPOINT = "https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword";
        private const string UPDATE_ACCOUNT_ENDPOINT = "https://identitytoolkit.googleapis.com/v1/accounts:update";
        private const string LOOKUP_ACCOUNT_ENDPOINT = "https://identitytoolkit.googleapis.com/v1/accounts:lookup";
        private const string SEND_OOB_CODE_ENDPOINT = "https://identitytoolkit.googleapis.com/v1/accounts:sendOobCode";
        private const string ANONYMOUS_SIGN_UP_ENDPOINT = "https://identitytoolkit.googleapis.com/v1/accounts:signUp";
        /// <summary>
        /// The secure token endpoint takes a form-encoded refresh_token grant and returns
        /// snake_case fields, which TryParseRefreshTokenResponse reads.
        /// </summary>
        private const string REFRESH_TOKEN_ENDPOINT = "https://securetoken.googleapis.com/v1/token";
        /// <summary>
        /// InvokeCloudFunctionAsync appends these function names to the resolved functions base
        /// URL, joined with a slash.
        /// </summary>
        private const string CLOUD_FUNCTION_SEND_PASSWORD_RESET = "windowsSendPasswordResetEmail";
        private const string CLOUD_FUNCTION_SEND_VERIFICATION = "sendAccountVerificationEmail";
        private const string CLOUD_FUNCTION_DELETE_ACCOUNT = "deleteUserAccount";
        #endregion

        #region Singleton Pattern

        /// <summary>
        /// Lazily created singleton. The outer null test skips the lock once the instance exists.
        /// The ??= inside the lock means that when two threads pass the outer test together, only
        /// one instance is built. The private constructor reads settings and may touch disk, so the
        /// first access to Instance can do file I/O.
        /// </summary>
        private static AuthService? _instance;
        private static readonly object _lockObject = new object();

        public static AuthService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        _instance ??= new AuthService();
                    }
                }
                return _instance;
            }
        }
        #endregion

        #region Fields

        /// <summary>
        /// Set only when packaged application data is available. Every reader checks
        /// _isApplicationDataAvailable first, so the null-forgiving dereferences below run only in
        /// that mode.
        /// </summary>
        private readonly ApplicationDataContainer? _localSettings;
        /// <summary>
        /// Wraps the same local settings values for the two token keys. It protects on write and
        /// unprotects on read through the delegates given in the private constructor.
        /// </summary>
        private readonly ProtectedTokenSettings _protectedTokenSettings;
        /// <summary>
        /// Single-slot gate that serialises RefreshIdTokenAsync, so concurrent callers do not each
        /// post the same refresh token. Each WaitAsync is paired with a Release in a finally block.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock;
        private TelemetryService? _telemetry;
        /// <summary>
        /// Fixed at construction. It picks the backend that ReadSettingAsString, SetSetting and
        /// RemoveSetting use whenever no injected store is present.
        /// </summary>
        private readonly bool _isApplicationDataAvailable;
        /// <summary>
        /// Guards _fileBasedSettings and the file rewrite that follows each change to it, so a read
        /// never sees a half-applied change.
        /// </summary>
        private readonly object _fileLock = new object();
        /// <summary>
        /// In-memory mirror of the encrypted settings file. Every SetSetting, and every
        /// RemoveSetting that removes something, rewrites the whole file from this dictionary. Keys
        /// compare ordinally, so they must match exactly, including case.
        /// </summary>
        private readonly Dictionary<string, string> _fileBasedSettings = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly string? _settingsFilePath;
        private readonly string[]? _legacySettingsFilePaths;
        /// <summary>
        /// Shared static client with an eight-second timeout, used whenever no client is injected.
        /// Because it is static, all requests from this class reuse its connections.
        /// </summary>
        private static readonly HttpClient HttpClient = FirebaseHttpClientFactory.Create(TimeSpan.FromSeconds(8));

        // Test seams.
        private readonly HttpClient? _injectedHttpClient;
        /// <summary>
        /// When non-null, every setting read, write and removal goes only to this dictionary,
        /// bypassing application data and the file.
        /// </summary>
        private readonly IDictionary<string, string>? _injectedSettings;
        /// <summary>
        /// RefreshIdTokenAsync awaits this scheduler's BeforeCommit hook just before it commits a
        /// refreshed token. The internal constructor replaces the default instance.
        /// </summary>
        private readonly SessionWorkScheduler _sessionScheduler = new SessionWorkScheduler();

        /// <summary>
        /// Wires the collaborators directly. It does not probe application data, load files or
        /// fetch telemetry. _telemetry therefore stays null, and every telemetry call here is
        /// skipped through the ?. operator. The supplied tracker replaces the default Sessions
        /// instance.
        /// </summary>
        internal AuthService(
            AccountSessionTracker sessions,
            HttpClient client,
            IDictionary<string, string> settings,
            SessionWorkScheduler scheduler)
        {
            Sessions = sessions;
            _injectedSettings = settings;
            _sessionScheduler = scheduler;
            _injectedHttpClient = client;
            _refreshLock = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Every HTTP call in this class goes through this property, so an injected client always
        /// takes precedence over the shared static one.
        /// </summary>
        private HttpClient Transport => _injectedHttpClient ?? HttpClient;

        /// <summary>The session generation of this service instance.</summary>
        internal AccountSessionTracker Sessions { get; } = new AccountSessionTracker();
        #endregion

        #region Constructor

        /// <summary>
        /// Used only by Instance. Packaged runs read local settings and route the token keys
        /// through DPAPI. Unpackaged runs create the settings folder, record the encrypted file
        /// path and two legacy paths, and load the file, migrating any legacy file on the way.
        /// Sessions is then seeded with the stored uid, so the first snapshot matches the persisted
        /// account.
        /// </summary>
        private AuthService()
        {
            _isApplicationDataAvailable = CheckApplicationDataAvailable();

            if (_isApplicationDataAvailable)
            {
                _localSettings = ApplicationData.Current.LocalSettings;
                _protectedTokenSettings = new ProtectedTokenSettings(
                    _localSettings.Values,
                    protect: bytes => ProtectedData.Protect(bytes, DPAPI_ENTROPY, DataProtectionScope.CurrentUser),
                    unprotect: bytes => ProtectedData.Unprotect(bytes, DPAPI_ENTROPY, DataProtectionScope.CurrentUser));
            }
            else
            {
                string localRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    UNPACKAGED_SETTINGS_FOLDER_NAME);
                // CreateDirectory does nothing when the folder already exists, so repeated
                // launches are unaffected.
                Directory.CreateDirectory(localRoot);
                _settingsFilePath = Path.Combine(localRoot, SECURE_SETTINGS_FILE_NAME);
                var legacyLocal = Path.Combine(localRoot, LEGACY_SETTINGS_FILE_NAME);
                // Legacy paths are checked in this order: local first, then roaming. Each one
                // found is mined for flags and then deleted.
                _legacySettingsFilePaths = new[]
                {
                    legacyLocal,
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        UNPACKAGED_SETTINGS_FOLDER_NAME,
                        LEGACY_SETTINGS_FILE_NAME)
                };
                // Must finish before Sessions.SetUser below, because in unpackaged mode CurrentUid
                // reads from the dictionary this call fills.
                LoadSettingsFromFile();
            }

            _refreshLock = new SemaphoreSlim(1, 1);
            // Ties the tracker's starting user to whatever uid survived loading. It is null when
            // no session was stored or the legacy migration discarded the tokens.
            Sessions.SetUser(CurrentUid);
            _telemetry = TelemetryService.Instance;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the current signed-in user ID.
        /// </summary>
        public string? CurrentUid => ReadSettingAsString(UID_KEY);

        /// <summary>
        /// Gets the current signed-in user email.
        /// </summary>
        public string? CurrentEmail => ReadSettingAsString(EMAIL_KEY);

        /// <summary>
        /// Gets whether the currently signed-in Firebase user is anonymous.
        /// </summary>
        public bool IsAnonymous => ReadBooleanSetting(IS_ANONYMOUS_KEY, string.IsNullOrWhiteSpace(CurrentEmail));

        /// <summary>
        /// Gets whether the current email account is verified.
        /// </summary>
        public bool IsEmailVerified => !IsAnonymous && ReadBooleanSetting(EMAIL_VERIFIED_KEY, false);

        /// <summary>
        /// Gets the last known non-anonymous account email from persisted local auth settings.
        /// </summary>
        public string? LastKnownAccountEmail => ReadSettingAsString(LAST_KNOWN_ACCOUNT_EMAIL_KEY);

        /// <summary>
        /// Gets the last known non-anonymous account UID from persisted local auth settings.
        /// </summary>
        public string? LastKnownAccountUid => ReadSettingAsString(LAST_KNOWN_ACCOUNT_UID_KEY);

        /// <summary>
        /// Gets whether the last known non-anonymous account had a verified email.
        /// </summary>
        public bool LastKnownAccountIsEmailVerified => ReadBooleanSetting(LAST_KNOWN_ACCOUNT_EMAIL_VERIFIED_KEY, false);

        /// <summary>
        /// Gets whether prior account identity data is currently available.
        /// </summary>
        public bool HasLastKnownAccountIdentity => !string.IsNullOrWhiteSpace(LastKnownAccountEmail);

        /// <summary>Raised when the persisted authentication state changes.</summary>
        public event Action? AuthStateChanged;

        #endregion

        #region Public Methods

        /// <summary>
        /// Ensures an anonymous session exists if no refresh token is currently stored.
        /// Existing persisted sessions (including email accounts) are preserved.
        /// </summary>
        public async Task<bool> SignInAnonymouslyIfNeededAsync()
        {
            // A session counts as persisted only when the ID token, refresh token and uid are all
            // non-blank. If any one is missing, a fresh anonymous sign-up replaces whatever
            // remains. The method returns true when a stored session was restored or a new
            // anonymous one was created. Any exception is sent to telemetry and error reporting
            // and turns into false.
            try
            {
                var existingIdToken = ReadSettingAsString(ID_TOKEN_KEY);
                var existingRefreshToken = ReadSettingAsString(REFRESH_TOKEN_KEY);
                var existingUid = ReadSettingAsString(UID_KEY);
                var hasAnyPersistedSession = !string.IsNullOrWhiteSpace(existingIdToken)
                                             && !string.IsNullOrWhiteSpace(existingRefreshToken)
                                             && !string.IsNullOrWhiteSpace(existingUid);

                if (!hasAnyPersistedSession)
                {
                    // Copies the current email, uid and verification flag into the last-known keys
                    // before the anonymous sign-up overwrites the session fields. PersistSession
                    // with isAnonymous true does not touch the last-known keys, so the snapshot
                    // outlives the swap.
                    PreserveCurrentAccountIdentitySnapshotIfAvailable();
                    return await SignInAnonymouslyAsync();
                }

                // Refreshes when the token is near expiry. A null result means no usable token
                // could be produced: a server rejection, an unreadable response, a uid mismatch, a
                // changed session or exhausted retries. In each case the stored session is
                // replaced by an anonymous one.
                var validToken = await GetValidIdTokenAsync();
                if (string.IsNullOrWhiteSpace(validToken))
                {
                    PreserveCurrentAccountIdentitySnapshotIfAvailable();
                    return await SignInAnonymouslyAsync();
                }

                // Diagnostic only. ValidateProjectAlignmentFromToken catches its own exceptions,
                // so it never changes the result.
                ValidateProjectAlignmentFromToken(validToken, "restore_session");

                var currentEmail = (CurrentEmail ?? string.Empty).Trim();
                var currentUid = (CurrentUid ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(currentEmail))
                {
                    // Re-saves the last-known snapshot on every successful restore, so those keys
                    // follow the account that is actually stored.
                    PersistLastKnownAccountIdentitySnapshot(currentUid, currentEmail, IsEmailVerified);
                }

                // Start listening for the "your account was deleted" Firestore signal
                // for any persisted email account. Anonymous sessions don't need it.
                if (!IsAnonymous)
                {
                    // This call is awaited inside the try. If it throws, the catch makes the
                    // method return false even though the stored session was already restored.
                    await DeviceManagementService.Instance.StartDeactivationListenerAsync();
                }

                return true;
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "operation", "AuthService.SignInAnonymouslyIfNeededAsync" },
                    { "error_type", ex.GetType().Name }
                });
                ErrorReportingService.Instance.ReportNetworkOperationFailure(
                    ex,
                    "AuthService.SignInAnonymouslyIfNeededAsync");
                return false;
            }
        }

        /// <summary>
        /// Returns a valid Firebase ID token, refreshing it when expired or expiring soon.
        /// </summary>
        public async Task<string?> GetValidIdTokenAsync(bool forceRefresh = false)
        {
            // Both tokens are needed; otherwise the method returns null without any network call.
            // The stored token is returned as is unless forceRefresh is set or the expiry is near.
            // After a successful refresh the method re-reads the store, because
            // RefreshIdTokenAsync persists the new token instead of returning it.
            var idToken = ReadSettingAsString(ID_TOKEN_KEY);
            var refreshToken = ReadSettingAsString(REFRESH_TOKEN_KEY);
            if (string.IsNullOrWhiteSpace(idToken) || string.IsNullOrWhiteSpace(refreshToken))
            {
                return null;
            }

            if (!forceRefresh && !IsTokenRefreshRequired())
            {
                return idToken;
            }

            var refreshed = await RefreshIdTokenAsync();
            return refreshed ? ReadSettingAsString(ID_TOKEN_KEY) : null;
        }

        /// <summary>
        /// Explicitly refreshes the current session ID token using the stored refresh token.
        /// </summary>
        public Task<bool> RefreshTokenAsync()
        {
            // Same path as the automatic refresh, including the expiry re-check and the session
            // checks inside RefreshIdTokenAsync.
            return RefreshIdTokenAsync();
        }

        /// <summary>
        /// Creates an email/password account, linking the current anonymous session when possible.
        /// </summary>
        public async Task<AuthActionResult> SignUpWithEmailPasswordAsync(string email, string password)
        {
            // Validates in order: email format, then a password of at least 8 characters (UTF-16
            // length), then that a session exists. An anonymous session is linked first, so its
            // uid is kept. A failed link falls through to a direct account only for the one policy
            // error that ShouldFallbackToDirectSignUp recognises.
            var normalizedEmail = NormalizeEmail(email);
            if (!IsValidEmailAddress(normalizedEmail))
            {
                return AuthActionResult.Fail("Please enter a valid email address.", "invalid_email");
            }

            if (string.IsNullOrWhiteSpace(password) || password.Length < 8)
            {
                return AuthActionResult.Fail("Password must be at least 8 characters.", "weak_password");
            }

            // Linking needs a current anonymous ID token. If no session can be started, for
            // example offline, the method stops before any account request.
            var hasSession = await SignInAnonymouslyIfNeededAsync();
            if (!hasSession)
            {
                return AuthActionResult.Fail("Unable to start authentication right now. Check your connection and try again.", "auth_not_ready");
            }

            if (IsAnonymous)
            {
                var linkResult = await LinkAnonymousToEmailAsync(normalizedEmail, password);
                if (linkResult.IsSuccess)
                {
                    return linkResult;
                }

                // Any other link failure, such as EMAIL_EXISTS, goes back to the caller unchanged,
                // with no direct sign-up attempt.
                if (!ShouldFallbackToDirectSignUp(linkResult.ErrorCode))
                {
                    return linkResult;
                }

                // Some project configs reject anonymous link flow for email/password.
                // Drop anonymous persisted session and create a direct email session instead.
                ClearPersistedSession();
            }

            // Reached after the fallback cleared the anonymous session, or when the current
            // session is already an email account. In that second case the new account's session
            // replaces the stored one.
            return await CreateEmailPasswordAccountAsync(normalizedEmail, password);
        }

        /// <summary>
        /// Captures the session snapshot before any network work. If a sign-out or another login
        /// changes the session during the request, PersistSession refuses to write and the caller
        /// gets account_session_changed. On success the new account is stored as non-anonymous and
        /// unverified, and post-login setup runs.
        /// </summary>
        private async Task<AuthActionResult> CreateEmailPasswordAccountAsync(string normalizedEmail, string password)
        {
            var loginSession = Sessions.Capture();
            var apiKey = ResolveFirebaseWebApiKey();
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return AuthActionResult.Fail("Firebase API key is missing. Configure FIREBASE_WEB_API_KEY and try again.", "missing_api_key");
            }

            try
            {
                // The password goes only into this request body. It is never written to settings.
                var requestBody = JsonSerializer.Serialize(new
                {
                    email = normalizedEmail,
                    password = password,
                    returnSecureToken = true
                });

                var endpoint = BuildEndpointWithApiKey(ANONYMOUS_SIGN_UP_ENDPOINT, apiKey);
                var response = await PostJsonAsync(endpoint, requestBody);
                if (!response.Success)
                {
                    // ExtractFirebaseErrorMessage returns error.message, for example
                    // "EMAIL_EXISTS". That value picks the user message and also becomes the
                    // ErrorCode.
                    var firebaseError = ExtractFirebaseErrorMessage(response.ResponseBody);
                    return AuthActionResult.Fail(MapFirebaseErrorToUserMessage(firebaseError), firebaseError);
                }

                // The parser uses 3600 seconds when expiresIn is missing or not positive, and
                // falls back to the stored refresh token when the response has none.
                if (!TryParseEmailAuthResponse(
                    response.ResponseBody,
                    out var idToken,
                    out var refreshToken,
                    out var uid,
                    out var expiresInSeconds,
                    out var responseEmail))
                {
                    return AuthActionResult.Fail("Account was created but the response could not be read. Please sign in.", "parse_error");
                }

                // Verification is stored as false here. CompletePostEmailAuthSetupAsync fetches
                // the real state through RefreshEmailVerificationStatusAsync. PersistSession
                // returns false only when the captured snapshot is no longer current.
                if (!PersistSession(
                    idToken ?? string.Empty,
                    refreshToken ?? string.Empty,
                    uid ?? string.Empty,
                    expiresInSeconds,
                    isAnonymous: false,
                    responseEmail ?? normalizedEmail,
                    isEmailVerified: false,
                    expectedSession: loginSession))
                {
                    return AuthActionResult.Fail(
                        "The account session changed. Please sign in again.",
                        "account_session_changed");
                }

                // Runs after persisting, so a project mismatch is only reported and the new
                // session stays in place.
                ValidateProjectAlignmentFromToken(idToken, "create_account");

                return await CompletePostEmailAuthSetupAsync("Account created successfully.");
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "operation", "AuthService.CreateEmailPasswordAccountAsync" },
                    { "error_type", ex.GetType().Name }
                });
                return AuthActionResult.Fail("Unable to create your account right now. Please try again.", "signup_exception");
            }
        }

        /// <summary>
        /// Case-insensitive substring test that needs both markers. An error containing
        /// OPERATION_NOT_ALLOWED together with the verify-new-email sentence returns true. A bare
        /// "OPERATION_NOT_ALLOWED" returns false, so that error is returned to the user instead.
        /// </summary>
        private bool ShouldFallbackToDirectSignUp(string? firebaseError)
        {
            var normalized = (firebaseError ?? string.Empty).ToUpperInvariant();
            return normalized.Contains("OPERATION_NOT_ALLOWED")
                && normalized.Contains("VERIFY THE NEW EMAIL BEFORE CHANGING EMAIL");
        }

        /// <summary>
        /// Signs in using email/password and stores session tokens.
        /// </summary>
        public async Task<AuthActionResult> SignInWithEmailPasswordAsync(string email, string password)
        {
            // Same shape as CreateEmailPasswordAccountAsync, but it posts to the password sign-in
            // endpoint and only requires a non-blank password; no minimum length applies here. The
            // snapshot is captured before validation, so any session change during the request
            // makes the write fail.
            var loginSession = Sessions.Capture();
            var normalizedEmail = NormalizeEmail(email);
            if (!IsValidEmailAddress(normalizedEmail))
            {
                return AuthActionResult.Fail("Please enter a valid email address.", "invalid_email");
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                return AuthActionResult.Fail("Enter your password.", "missing_password");
            }

            var apiKey = ResolveFirebaseWebApiKey();
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return AuthActionResult.Fail("Firebase API key is missing. Configure FIREBASE_WEB_API_KEY and try again.", "missing_api_key");
            }

            try
            {
                var requestBody = JsonSerializer.Serialize(new
                {
                    email = normalizedEmail,
                    password = password,
                    returnSecureToken = true
                });

                var endpoint = BuildEndpointWithApiKey(SIGN_IN_WITH_PASSWORD_ENDPOINT, apiKey);
                // Non-success HTTP statuses come back as a tuple with Success false, not as
                // exceptions. Transport failures such as the client timeout throw and land in the
                // catch.
                var response = await PostJsonAsync(endpoint, requestBody);
                if (!response.Success)
                {
                    var firebaseError = ExtractFirebaseErrorMessage(response.ResponseBody);
                    return AuthActionResult.Fail(MapFirebaseErrorToUserMessage(firebaseError), firebaseError);
                }

                if (!TryParseEmailAuthResponse(
                    response.ResponseBody,
                    out var idToken,
                    out var refreshToken,
                    out var uid,
                    out var expiresInSeconds,
                    out var responseEmail))
                {
                    return AuthActionResult.Fail("Sign-in succeeded but the response could not be read. Please try again.", "parse_error");
                }

                // The signed-in account's session replaces whatever was stored, anonymous or not.
                // The anonymous uid is not linked on this path.
                if (!PersistSession(
                    idToken ?? string.Empty,
                    refreshToken ?? string.Empty,
                    uid ?? string.Empty,
                    expiresInSeconds,
                    isAnonymous: false,
                    responseEmail ?? normalizedEmail,
                    isEmailVerified: false,
                    expectedSession: loginSession))
                {
                    return AuthActionResult.Fail(
                        "The account session changed. Please sign in again.",
                        "account_session_changed");
                }

                ValidateProjectAlignmentFromToken(idToken, "sign_in");

                // The setup result becomes the overall result. A refused device registration
                // therefore turns a valid password check into a failure after the session is
                // rolled back.
                return await CompletePostEmailAuthSetupAsync("Signed in successfully.");
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "operation", "AuthService.SignInWithEmailPasswordAsync" },
                    { "error_type", ex.GetType().Name }
                });
                return AuthActionResult.Fail("Unable to sign in right now. Please try again.", "signin_exception");
            }
        }

        /// <summary>
        /// Links the current anonymous session to an email/password credential, preserving the UID.
        /// </summary>
        public async Task<AuthActionResult> LinkAnonymousToEmailAsync(string email, string password)
        {
            // Posts the current ID token with the new email and password to the account update
            // endpoint and stores the returned session. SignUpWithEmailPasswordAsync calls it only
            // when IsAnonymous is true. It validates the email and password in the same order and
            // with the same rules as sign-up.
            var loginSession = Sessions.Capture();
            var normalizedEmail = NormalizeEmail(email);
            if (!IsValidEmailAddress(normalizedEmail))
            {
                return AuthActionResult.Fail("Please enter a valid email address.", "invalid_email");
            }

            if (string.IsNullOrWhiteSpace(password) || password.Length < 8)
            {
                return AuthActionResult.Fail("Password must be at least 8 characters.", "weak_password");
            }

            // Gets a token, refreshing it if needed, before the API key check. A missing token
            // means no session to link, and no request is made.
            var idToken = await GetValidIdTokenAsync();
            if (string.IsNullOrWhiteSpace(idToken))
            {
                return AuthActionResult.Fail("Unable to prepare account linking right now. Please try again.", "missing_id_token");
            }

            var apiKey = ResolveFirebaseWebApiKey();
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return AuthActionResult.Fail("Firebase API key is missing. Configure FIREBASE_WEB_API_KEY and try again.", "missing_api_key");
            }

            try
            {
                var requestBody = JsonSerializer.Serialize(new
                {
                    idToken = idToken,
                    email = normalizedEmail,
                    password = password,
                    returnSecureToken = true
                });

                var endpoint = BuildEndpointWithApiKey(UPDATE_ACCOUNT_ENDPOINT, apiKey);
                var response = await PostJsonAsync(endpoint, requestBody);
                if (!response.Success)
                {
                    var firebaseError = ExtractFirebaseErrorMessage(response.ResponseBody);
                    return AuthActionResult.Fail(MapFirebaseErrorToUserMessage(firebaseError), firebaseError);
                }

                // The update response may omit a new refresh token. In that case the parser reuses
                // the stored one, so the persisted pair stays complete.
                if (!TryParseEmailAuthResponse(
                        response.ResponseBody,
                        out var updatedIdToken,
                        out var updatedRefreshToken,
                        out var uid,
                        out var expiresInSeconds,
                        out var responseEmail))
                {
                    return AuthActionResult.Fail("Account linked, but session data could not be read. Please sign in.", "parse_error");
                }

                // isAnonymous false overwrites the stored flag, so IsAnonymous reads false from
                // here on for the same uid.
                if (!PersistSession(
                    updatedIdToken ?? string.Empty,
                    updatedRefreshToken ?? string.Empty,
                    uid ?? string.Empty,
                    expiresInSeconds,
                    isAnonymous: false,
                    responseEmail ?? normalizedEmail,
                    isEmailVerified: false,
                    expectedSession: loginSession))
                {
                    return AuthActionResult.Fail(
                        "The account session changed. Please sign in again.",
                        "account_session_changed");
                }

                ValidateProjectAlignmentFromToken(updatedIdToken, "link_anonymous");

                return await CompletePostEmailAuthSetupAsync("Account created successfully.");
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "operation", "AuthService.LinkAnonymousToEmailAsync" },
                    { "error_type", ex.GetType().Name }
                });
                return AuthActionResult.Fail("Unable to link this account right now. Please try again.", "link_exception");
            }
        }

        /// <summary>
        /// Sends a password reset email via backend Cloud Function.
        /// </summary>
        public async Task<AuthActionResult> SendPasswordResetEmailAsync(string email)
        {
            // No bearer token is attached, so this works while signed out or anonymous. On failure
            // the Cloud Function result's message and code pass through unchanged.
            var normalizedEmail = NormalizeEmail(email);
            if (!IsValidEmailAddress(normalizedEmail))
            {
                return AuthActionResult.Fail("Please enter a valid email address.", "invalid_email");
            }

            var payload = new Dictionary<string, object?>
            {
                { "email", normalizedEmail }
            };

            var cloudResult = await InvokeCloudFunctionAsync(
                CLOUD_FUNCTION_SEND_PASSWORD_RESET,
                payload,
                includeAuthToken: false);

            if (cloudResult.IsSuccess)
            {
                return AuthActionResult.Success("Password reset email sent. Check your email to continue.");
            }

            return AuthActionResult.Fail(cloudResult.UserMessage, cloudResult.ErrorCode);
        }

        /// <summary>
        /// Sends account verification email via backend Cloud Function and Firebase fallback.
        /// </summary>
        public async Task<AuthActionResult> SendAccountVerificationEmailAsync()
        {
            // Steps: reject anonymous sessions, check the functions endpoint policy, refresh the
            // profile so an already-verified account sends nothing, then call the verification
            // function. If the factory judges the function's error code eligible, the method
            // retries through the Identity Toolkit sendOobCode endpoint. A fallback failure that
            // carries an error code wins over the cloud error.
            if (IsAnonymous)
            {
                return AuthActionResult.Fail("Sign in with your email account first.", "anonymous_session");
            }

            // Checked first so that disabled functions networking or a blocked token origin
            // returns before any token refresh or profile lookup. InvokeCloudFunctionAsync repeats
            // the same check.
            var endpointResolution = TryResolveCloudFunctionBaseUrl(
                includeAuthToken: true,
                out _);
            if (endpointResolution != null)
            {
                return endpointResolution;
            }

            // The result is ignored; the only effect used is the updated EMAIL_VERIFIED_KEY. If
            // the lookup fails, IsEmailVerified keeps its stored value and sending continues.
            await RefreshEmailVerificationStatusAsync(forceTokenRefresh: true);
            if (IsEmailVerified)
            {
                return AuthActionResult.Success("Your account email is already verified.");
            }

            var idToken = await GetValidIdTokenAsync(forceRefresh: true);
            if (string.IsNullOrWhiteSpace(idToken))
            {
                return AuthActionResult.Fail("Unable to verify your session right now. Please sign in again.", "missing_id_token");
            }

            // uid, email and the token travel in the JSON body as well as in the bearer header
            // that InvokeCloudFunctionAsync adds.
            var payload = new Dictionary<string, object?>
            {
                { "uid", CurrentUid ?? string.Empty },
                { "email", CurrentEmail ?? string.Empty },
                { "idToken", idToken }
            };

            var cloudResult = await InvokeCloudFunctionAsync(
                CLOUD_FUNCTION_SEND_VERIFICATION,
                payload,
                includeAuthToken: true);

            if (cloudResult.IsSuccess)
            {
                return AuthActionResult.Success("Verification email sent. Check your inbox.");
            }

            // FirebaseHttpClientFactory decides which cloud error codes justify the direct
            // endpoint. For any other code the cloud failure is returned as is.
            if (!FirebaseHttpClientFactory.ShouldAttemptVerificationEndpointFallback(cloudResult.ErrorCode))
            {
                return cloudResult;
            }

            var fallbackResult = await TrySendVerificationThroughFirebaseEndpointAsync(idToken);
            if (fallbackResult.IsSuccess)
            {
                return AuthActionResult.Success("Verification email sent. Check your inbox.");
            }

            // A fallback failure without an error code says nothing useful, so the original cloud
            // message and code are returned instead.
            if (!string.IsNullOrWhiteSpace(fallbackResult.ErrorCode))
            {
                return fallbackResult;
            }

            return AuthActionResult.Fail(cloudResult.UserMessage, cloudResult.ErrorCode);
        }

        /// <summary>
        /// Refreshes persisted account email/verification state from Firebase Auth lookup.
        /// </summary>
        public async Task<AuthActionResult> RefreshEmailVerificationStatusAsync(bool forceTokenRefresh = false)
        {
            // Anonymous sessions write false and report success without any network call, so
            // callers can run this on any session.
            if (IsAnonymous)
            {
                SetSetting(EMAIL_VERIFIED_KEY, bool.FalseString);
                return AuthActionResult.Success("Anonymous session has no email verification state.");
            }

            var idToken = await GetValidIdTokenAsync(forceTokenRefresh);
            if (string.IsNullOrWhiteSpace(idToken))
            {
                return AuthActionResult.Fail("Unable to refresh account details right now.", "missing_id_token");
            }

            // False covers an HTTP failure, an unreadable lookup response, a uid that differs from
            // the session and a session that changed during the call. All of them give the same
            // profile_refresh_failed code.
            var refreshed = await RefreshAccountProfileAsync(idToken);
            if (!refreshed)
            {
                return AuthActionResult.Fail("Could not refresh account details right now.", "profile_refresh_failed");
            }

            return AuthActionResult.Success("Account details refreshed.");
        }

        /// <summary>
        /// Clears stored auth session and starts a new anonymous session.
        /// </summary>
        public Task<AuthActionResult> SignOutAsync()
        {
            // The parameterless form keeps local progress on disk.
            return SignOutAsync(clearLocalProgress: false);
        }

        /// <summary>
        /// Clears stored auth session and starts a new anonymous session.
        /// When clearLocalProgress is true, local user progress is removed
        /// before anonymous fallback sign-in.
        /// </summary>
        public Task<AuthActionResult> SignOutAsync(bool clearLocalProgress)
        {
            // Captures the snapshot at call time. The overload below acts only if that same
            // session is still current when it runs.
            return SignOutAsync(clearLocalProgress, Sessions.Capture());
        }

        /// <summary>
        /// Clears the stored session and checks the snapshot in one step, so a stale sign-out
        /// changes nothing. It then detaches the deactivation listener and progress sync, clears
        /// local progress when asked, and otherwise records which account owns the progress.
        /// Finally it removes any gate reason, resets entitlements and starts an anonymous session.
        /// Every step after the clear runs with no credentials stored.
        /// </summary>
        internal async Task<AuthActionResult> SignOutAsync(
            bool clearLocalProgress,
            AccountSessionTracker.Snapshot departing)
        {
            // Read before clearing, because ClearPersistedSession removes the anonymous flag and
            // email. After that IsAnonymous falls back to the blank-email default and reads true
            // for every session. Anonymous sessions give null here, so no progress owner is
            // recorded for them.
            var departingAccountUid = IsAnonymous ? null : departing.Uid;

            // A sign-out whose session is no longer current changes nothing.
            if (!Sessions.ApplyIfCurrent(departing, ClearPersistedSession))
            {
                return AuthActionResult.Fail(
                    "The account session changed. Please sign in again.",
                    "account_session_changed");
            }

            try
            {
                // Detach account workers before the owner snapshot is cleared.
                DeviceManagementService.Instance.StopDeactivationListener();
                // Passes the departing snapshot so progress sync can tell which session is being
                // detached.
                ProgressSyncManager.Instance.OnSignOut(departing);

                // The && short-circuits: when clearLocalProgress is false, nothing is cleared and
                // localProgressCleared stays false.
                var localProgressCleared = clearLocalProgress
                    && await ProgressSyncManager.Instance.ClearLocalProgressAfterSignOutAsync();
                // When progress stays on disk, because clearing was not requested or failed, and
                // the departing session was an account, ownership is recorded against that uid.
                if (!localProgressCleared && !string.IsNullOrWhiteSpace(departingAccountUid))
                {
                    ProgressSyncManager.Instance.KeepLocalProgressOwnedBy(departingAccountUid);
                }

                RemoveSetting(AUTHENTICATION_GATE_REASON_KEY);
                EntitlementService.Instance.ResetToFreeAccess(departing);

                // The session is already cleared, so this always takes the anonymous sign-up
                // branch. Offline, the user is signed out anyway and gets an
                // anonymous_signin_failed result.
                var fallbackReady = await SignInAnonymouslyIfNeededAsync();
                if (!fallbackReady)
                {
                    return AuthActionResult.Fail("Signed out, but anonymous fallback is unavailable while offline.", "anonymous_signin_failed");
                }

                return AuthActionResult.Success("Signed out successfully.");
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "operation", "AuthService.SignOutAsync" },
                    { "error_type", ex.GetType().Name }
                });
                return AuthActionResult.Fail("Unable to sign out right now. Please try again.", "signout_exception");
            }
        }

        /// <summary>
        /// Optional override for the fence store. When it is null, FenceStore uses the shared
        /// instance.
        /// </summary>
        internal FullRunRecordStore? DeletionFenceStore { get; set; }

        private FullRunRecordStore FenceStore => DeletionFenceStore ?? FullRunRecordStore.Shared;

        /// <summary>
        /// True when the fence store reports an unclear account deletion for the current snapshot's
        /// uid, which may be null. Any exception while reading counts as fenced.
        /// </summary>
        internal bool IsProgressDeletionFenced
        {
            get
            {
                try
                {
                    var fencedStore = FenceStore;
                    var session = Sessions.Capture();
                    return fencedStore.HasUnclearAccountDeletion(session.Uid);
                }
                catch (Exception)
                {
                    // A fence that cannot be read is treated as present.
                    return true;
                }
            }
        }

        /// <summary>
        /// Deletes the currently signed-in email account using Cloud Function.
        /// </summary>
        public async Task<AuthActionResult> DeleteAccountAsync()
        {
            // Stages: reject anonymous sessions and a missing uid, suspend Full Test scheduling,
            // suspend and drain ACT sync, write the deletion fence, then call the delete function
            // with a freshly checked token and an outcome tracker. On success, if the session is
            // still current, local data, listeners and credentials are cleared and an anonymous
            // session starts. The finally block undoes only the suspensions that this call made.
            if (IsAnonymous)
            {
                return AuthActionResult.Fail("Anonymous sessions cannot be deleted. Sign in with an account first.", "anonymous_session");
            }

            // The snapshot's uid is used everywhere below, so a later change of session cannot
            // redirect the deletion or its cleanup to another account.
            var session = Sessions.Capture();
            var uid = session.Uid;
            if (string.IsNullOrWhiteSpace(uid))
            {
                return AuthActionResult.Fail("Your sign-in session is incomplete. Please sign in again.", "missing_uid");
            }

            // Full Test records that are not yet settled with the server
            // block deletion so they are not lost.
            if (!await FullTestSessionRuntime.SuspendForAccountDeletionAsync(
                new global::QuadeLia.Services.FullTestSession.FullTestSessionSessionSnapshot(
                    session.Uid,
                    session.Generation)))
            {
                // Resumes scheduling with true, the same value the finally block passes when the
                // delete request was never attempted or was rejected. Nothing else has been
                // suspended at this point.
                FullTestSessionRuntime.ResumeSchedulingAfterFailedAccountTransition(true);

                // Records this version cannot read get their own message.
                if (await RunRecordsUnreadableAsync(uid))
                {
                    // Both failure messages use the code full_test_sync_not_settled.
                    // RunRecordsUnreadableAsync only picks which explanation the user sees.
                    return AuthActionResult.Fail(
                        "Delete Account can't be completed on this PC because " +
                        "some Full Test records saved here can't be read by this " +
                        "version of the app. Your account was not deleted. This " +
                        "protection can't be cleared from this PC right now, and " +
                        "trying again won't clear it. There is no need to erase " +
                        "app data.",
                        "full_test_sync_not_settled");
                }

                return AuthActionResult.Fail(
                    "Delete Account can't be completed on this PC because an " +
                    "earlier Full Test result was not confirmed by the server. " +
                    "Your account was not deleted. This protection can't be " +
                    "cleared from this PC yet, and there is no need to erase app data.",
                    "full_test_sync_not_settled");
            }

            // Records what happened to the delete request. InvokeCloudFunctionAsync feeds it each
            // response and exception, and the finally block reads its Outcome.
            var deletion = new ACTDeletionOutcomeTracker();
            // The four flags record which steps finished, so the finally block undoes exactly
            // those. accountRemoved turns true only after the server accepts the deletion.
            var accountRemoved = false;
            // Set before the await, so even an exception thrown during suspension leads the
            // finally block to call FinishFailedACTAccountDeletion.
            var actSuspended = false;
            var fenceWritten = false;
            // Set by RecordAccountDeletionSent and passed back to SettleFailedAccountDeletion, so
            // settling a failed attempt can take an earlier unclear deletion into account.
            var olderUnclearDeletion = false;
            try
            {
                // Sent in the request body. The install device id is created if none exists yet.
                var payload = new Dictionary<string, object?>
                {
                    { "uid", uid },
                    { "email", CurrentEmail ?? string.Empty },
                    { "deviceId", UserDocumentService.Instance.GetOrCreateInstallDeviceId() }
                };

                // Stop and drain all ACT sync owned by the session leaving
                // scope before the fence is written.
                actSuspended = true;
                // If draining fails, the method returns early and the finally block runs. The
                // outcome is still NotAttempted, so owns is true, ACT sync is finished as a failed
                // deletion, the fence is skipped because it was never written, and scheduling
                // resumes.
                if (!await ProgressSyncManager.Instance.SuspendACTSyncForAccountDeletionAsync())
                {
                    return AuthActionResult.Fail(
                        "Could not reach account services. Check your connection and try again.",
                        "act_sync_not_settled");
                }

                try
                {
                    // Record the deletion before asking the server, so a lost
                    // response still leaves the fence in place.
                    olderUnclearDeletion = FenceStore.RecordAccountDeletionSent(uid);
                    // Set only after RecordAccountDeletionSent returns. A throwing write leaves it
                    // false, so the finally block skips settling a fence that does not exist.
                    fenceWritten = true;
                }
                catch (Exception)
                {
                    // Nothing is sent until the fence is durable.
                    return AuthActionResult.Fail(
                        "Could not reach account services. Check your connection and try again.",
                        "deletion_fence_not_written");
                }

                // InvokeCloudFunctionAsync may post twice, first the raw payload and then the
                // {"data": ...} envelope. Each response is noted on the tracker, so Outcome
                // reflects both attempts.
                var response = await InvokeCloudFunctionAsync(
                    CLOUD_FUNCTION_DELETE_ACCOUNT,
                    payload,
                    includeAuthToken: true,
                    forceRefreshAuthToken: true,
                    deletionOutcome: deletion);

                // Returns the cloud failure. The finally block then settles according to the
                // tracker: NotAttempted or Rejected gives owns true, and any other outcome gives
                // false.
                if (!response.IsSuccess)
                {
                    return response;
                }

                // Set before the session check, so even the session-changed return below counts as
                // removed and the finally block leaves the suspensions alone.
                accountRemoved = true;

                if (!Sessions.IsCurrent(session))
                {
                    // The account is gone. Never adopt a newer session's
                    // state, auth gate, tokens, or progress.
                    return AuthActionResult.Fail(
                        "The account was deleted, but the sign-in session changed.",
                        "account_session_changed");
                }

                // Clears progress for the deleted uid first, then stops listeners and progress
                // sync, and only then removes the credentials.
                await ProgressSyncManager.Instance.ClearLocalProgressForDeletedAccountAsync(uid);
                DeviceManagementService.Instance.StopDeactivationListener();
                ProgressSyncManager.Instance.OnSignOut();

                ClearPersistedSession();
                // ClearPersistedSession does not remove the gate reason, so "accountDeleted"
                // survives into the anonymous session that follows.
                SetAuthenticationGateReason("accountDeleted");
                EntitlementService.Instance.ResetToFreeAccess();

                // The session was just cleared, so this creates a new anonymous session. Offline,
                // the deletion still stands and a failure result explains the missing fallback.
                var fallbackReady = await SignInAnonymouslyIfNeededAsync();
                if (!fallbackReady)
                {
                    return AuthActionResult.Fail("Account was deleted, but anonymous fallback is unavailable while offline.", "anonymous_signin_failed");
                }

                return AuthActionResult.Success("Your account has been deleted.");
            }
            catch (Exception)
            {
                // Anything here is an unconfirmed outcome.
                return AuthActionResult.Fail(
                    "Account deletion could not be confirmed. Please try again.",
                    "deletion_not_confirmed");
            }
            finally
            {
                // Runs on every path where the server did not confirm the deletion, including
                // early returns and exceptions. Each cleanup step sits in its own try, so one
                // failure does not stop the next, and scheduling always resumes.
                if (!accountRemoved)
                {
                    // owns is true only when the request was never attempted or the server
                    // rejected it. For any other outcome, such as a request sent but not
                    // confirmed, it is false.
                    var owns = deletion.Outcome == ACTDeletionOutcome.NotAttempted
                        || deletion.Outcome == ACTDeletionOutcome.Rejected;
                    try
                    {
                        if (actSuspended)
                        {
                            ProgressSyncManager.Instance.FinishFailedACTAccountDeletion(deletion.Outcome);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    if (fenceWritten)
                    {
                        try
                        {
                            FenceStore.SettleFailedAccountDeletion(
                                uid, owns, olderUnclearDeletion);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    FullTestSessionRuntime.ResumeSchedulingAfterFailedAccountTransition(owns);
                }
            }
        }

        /// <summary>
        /// Whether the run records this client holds for the account cannot all be read.
        /// </summary>
        private async Task<bool> RunRecordsUnreadableAsync(string uid)
        {
            // Loads the owner's run records with two fixed flag values. Any exception means
            // "unreadable", which selects the matching message in DeleteAccountAsync.
            try
            {
                await FenceStore.LoadOwnerAsync(uid, true, false);
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Clears local persisted authentication data.
        /// </summary>
        public void ClearPersistedSession()
        {
            // All removals and the change notification run inside Sessions.End, as part of ending
            // the session. The last-known identity keys go too. The gate reason, the
            // has-authenticated flag and the stored API key setting are kept.
            Sessions.End(() =>
            {
                RemoveSetting(ID_TOKEN_KEY);
                RemoveSetting(REFRESH_TOKEN_KEY);
                RemoveSetting(UID_KEY);
                RemoveSetting(ID_TOKEN_EXPIRES_AT_UTC_KEY);
                RemoveSetting(EMAIL_KEY);
                RemoveSetting(IS_ANONYMOUS_KEY);
                RemoveSetting(EMAIL_VERIFIED_KEY);
                RemoveSetting(LAST_KNOWN_ACCOUNT_EMAIL_KEY);
                RemoveSetting(LAST_KNOWN_ACCOUNT_UID_KEY);
                RemoveSetting(LAST_KNOWN_ACCOUNT_EMAIL_VERIFIED_KEY);
                RaiseAuthStateChanged();
            });
        }

        /// <summary>Persists a local auth-gate reason (empty clears it).</summary>
        public void SetAuthenticationGateReason(string? reason)
        {
            // A null or whitespace-only reason removes the key. Any other reason is stored
            // trimmed. Both paths raise AuthStateChanged.
            if (string.IsNullOrWhiteSpace(reason))
            {
                RemoveSetting(AUTHENTICATION_GATE_REASON_KEY);
                RaiseAuthStateChanged();
                return;
            }

            SetSetting(AUTHENTICATION_GATE_REASON_KEY, reason.Trim());
            RaiseAuthStateChanged();
        }
        #endregion

        #region Firebase SDK-Free Auth Helpers

        /// <summary>
        /// Posts the sign-up request through Transport directly and returns false on any failure
        /// instead of an error result. The parser requires a token pair, a uid and a positive
        /// expiry. PersistSession uses the captured snapshot, so the new anonymous session is
        /// dropped if another flow changed the session meanwhile. No email is passed, so any stored
        /// email is removed.
        /// </summary>
        private async Task<bool> SignInAnonymouslyAsync()
        {
            var loginSession = Sessions.Capture();
            var apiKey = ResolveFirebaseWebApiKey();
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return false;
            }

            try
            {
                var endpoint = BuildEndpointWithApiKey(ANONYMOUS_SIGN_UP_ENDPOINT, apiKey);
                var requestBody = JsonSerializer.Serialize(new { returnSecureToken = true });

                using var requestContent = new StringContent(requestBody, Encoding.UTF8, "application/json");
                using var response = await Transport.PostAsync(endpoint, requestContent);
                var responseBody = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }

                if (!TryParseAnonymousSignInResponse(
                    responseBody,
                    out var idToken,
                    out var refreshToken,
                    out var uid,
                    out var expiresInSeconds))
                {
                    return false;
                }

                // The ! operators rely on TryParseAnonymousSignInResponse returning true only when
                // all three values are non-blank.
                if (!PersistSession(
                    idToken!,
                    refreshToken!,
                    uid!,
                    expiresInSeconds,
                    isAnonymous: true,
                    isEmailVerified: false,
                    expectedSession: loginSession))
                {
                    return false;
                }

                ValidateProjectAlignmentFromToken(idToken, "anonymous_sign_in");

                // The success event carries the anonymous uid and a fixed platform tag.
                _telemetry?.TrackEvent("auth_anonymous_signin_success", new Dictionary<string, string>
                {
                    { "uid", uid ?? string.Empty },
                    { "platform", "Windows" }
                });

                return true;
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "operation", "AuthService.SignInAnonymouslyAsync" },
                    { "error_type", ex.GetType().Name }
                });
                return false;
            }
        }

        /// <summary>
        /// Captures the snapshot, API key and refresh token before waiting on the gate. Inside the
        /// gate it re-checks the session and the expiry, so a caller that queued behind another
        /// refresh returns true without a second request. Only exceptions are retried; a
        /// non-success status or an unreadable body returns false at once. A new token is committed
        /// only for the snapshot's uid while that session is current.
        /// </summary>
        private async Task<bool> RefreshIdTokenAsync()
        {
            // Resolve configuration before taking the gate.
            var session = Sessions.Capture();
            // With an injected settings store, a fixed literal key is used and resolution is
            // skipped.
            var apiKey = _injectedSettings != null
                ? "synthetic-api-key"
                : ResolveFirebaseWebApiKey();
            // Read once, before the gate. Every retry posts this same refresh token.
            var currentRefreshToken = ReadSettingAsString(REFRESH_TOKEN_KEY);
            if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(currentRefreshToken))
            {
                return false;
            }

            await _refreshLock.WaitAsync();
            try
            {
                if (!Sessions.IsCurrent(session))
                {
                    return false;
                }

                // True here means another caller already stored a fresh token, and
                // GetValidIdTokenAsync re-reads it.
                if (!IsTokenRefreshRequired())
                {
                    return true;
                }

                var endpoint = BuildEndpointWithApiKey(REFRESH_TOKEN_ENDPOINT, apiKey);
                // Attempts are one more than the number of retry delays. With three delays, up to
                // four posts happen, with a delay between each pair.
                var maxAttempts = TransientNetworkPolicy.RetryDelays.Length + 1;
                var attempt = 1;

                while (attempt <= maxAttempts)
                {
                    if (!Sessions.IsCurrent(session))
                    {
                        // A newer session owns the credentials; finish quietly.
                        return false;
                    }

                    try
                    {
                        var formData = new Dictionary<string, string>
                        {
                            { "grant_type", "refresh_token" },
                            { "refresh_token", currentRefreshToken }
                        };

                        using var requestContent = new FormUrlEncodedContent(formData);
                        using var response = await Transport.PostAsync(endpoint, requestContent);
                        var responseBody = await response.Content.ReadAsStringAsync();
                        // A non-success status is not retried. Only exceptions reach the retry
                        // logic.
                        if (!response.IsSuccessStatusCode)
                        {
                            return false;
                        }

                        if (!TryParseRefreshTokenResponse(
                            responseBody,
                            out var idToken,
                            out var refreshToken,
                            out var uid,
                            out var expiresInSeconds))
                        {
                            return false;
                        }

                        // A refreshed token is only ever committed for the
                        // account it was refreshed for.
                        if (!string.Equals(uid, session.Uid, StringComparison.Ordinal))
                        {
                            return false;
                        }

                        // The scheduler hook is awaited before the commit. ApplyIfCurrent then
                        // re-checks the session, so a sign-out during that await blocks the write
                        // and returns false.
                        await _sessionScheduler.BeforeCommit("auth.refresh");
                        return Sessions.ApplyIfCurrent(session, () =>
                        {
                            // newSession false goes through Sessions.Run instead of BeginUser, so
                            // the current session stays open. The anonymous, email and
                            // verification values are re-written unchanged, while both tokens and
                            // the expiry come from the response.
                            PersistSession(
                                idToken!,
                                refreshToken!,
                                uid!,
                                expiresInSeconds,
                                isAnonymous: IsAnonymous,
                                email: CurrentEmail,
                                isEmailVerified: IsEmailVerified,
                                newSession: false);
                            ValidateProjectAlignmentFromToken(idToken, "refresh_token");
                        });
                    }
                    catch (Exception ex)
                    {
                        var classification = TransientNetworkPolicy.Classify(ex);
                        // Record each attempt so a Sentry report shows the full
                        // retry timeline rather than only the final outcome.
                        SentrySdk.AddBreadcrumb(
                            message: $"Token refresh attempt {attempt}/{maxAttempts} failed ({classification}): {ex.GetType().Name}",
                            category: "auth.refresh",
                            level: BreadcrumbLevel.Warning);

                        // A transient failure with attempts left waits and loops. Anything else is
                        // reported to telemetry and error reporting and returns false. For
                        // example, a non-transient exception on attempt 1 ends the refresh
                        // immediately.
                        if (TransientNetworkPolicy.IsTransient(classification) && attempt < maxAttempts)
                        {
                            await Task.Delay(GetRetryDelayWithJitter(attempt));
                        }
                        else
                        {
                            _telemetry?.TrackException(ex, new Dictionary<string, string>
                            {
                                { "operation", "AuthService.RefreshIdTokenAsync" },
                                { "error_type", ex.GetType().Name }
                            });
                            // A stuck token makes every cloud call start
                            // failing until the user signs out and back in.
                            ErrorReportingService.Instance.ReportNetworkOperationFailure(
                                ex,
                                "AuthService.RefreshIdTokenAsync",
                                new Dictionary<string, object?>
                                {
                                    { "attempts", attempt },
                                    { "endpoint", "securetoken.googleapis.com" }
                                });
                            return false;
                        }
                    }

                    // Reached only after a retryable exception, because every other path in the
                    // loop body returns.
                    attempt++;
                }

                return false;
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// The index is clamped to the last delay, so an attempt count above the table length
        /// reuses the final entry. A random 0 to 249 ms jitter is added. For example,
        /// completedAttempt 2 gives RetryDelays[1] plus the jitter.
        /// </summary>
        private static TimeSpan GetRetryDelayWithJitter(int completedAttempt)
        {
            var index = Math.Min(completedAttempt - 1, TransientNetworkPolicy.RetryDelays.Length - 1);
            return TransientNetworkPolicy.RetryDelays[index]
                   + TimeSpan.FromMilliseconds(Random.Shared.Next(0, 250));
        }

        /// <summary>
        /// Checks in order: the settings key, FIREBASE_WEB_API_KEY, FIREBASE_API_KEY, then the
        /// default constant. The first non-blank value wins.
        /// </summary>
        private string? ResolveFirebaseWebApiKey()
        {
            var local = ReadSettingAsString(LOCAL_SETTINGS_WEB_API_KEY);
            if (!string.IsNullOrWhiteSpace(local))
            {
                return local;
            }

            var envPrimary = Environment.GetEnvironmentVariable(FIREBASE_WEB_API_KEY_ENV);
            if (!string.IsNullOrWhiteSpace(envPrimary))
            {
                return envPrimary;
            }

            var envFallback = Environment.GetEnvironmentVariable(FIREBASE_API_KEY_ENV);
            if (!string.IsNullOrWhiteSpace(envFallback))
            {
                return envFallback;
            }

            return DEFAULT_FIREBASE_WEB_API_KEY;
        }

        /// <summary>
        /// Compares the token's project id with FIREBASE_PROJECT_ID, or with
        /// FirestoreService.FirebaseProjectId when that variable is blank. Both are trimmed and
        /// compared without case. It returns silently when either id is missing, and a mismatch
        /// only emits a telemetry event, so sign-in flow is never affected.
        /// </summary>
        private void ValidateProjectAlignmentFromToken(string? idToken, string operation)
        {
            try
            {
                var authProjectId = TryReadProjectIdFromIdToken(idToken);
                if (string.IsNullOrWhiteSpace(authProjectId))
                {
                    return;
                }

                var configuredFirestoreProjectId = Environment.GetEnvironmentVariable(FIREBASE_PROJECT_ID_ENV);
                if (string.IsNullOrWhiteSpace(configuredFirestoreProjectId))
                {
                    configuredFirestoreProjectId = FirestoreService.FirebaseProjectId;
                }

                if (string.IsNullOrWhiteSpace(configuredFirestoreProjectId))
                {
                    return;
                }

                var normalizedAuthProjectId = authProjectId.Trim();
                var normalizedFirestoreProjectId = configuredFirestoreProjectId.Trim();
                if (string.Equals(normalizedAuthProjectId, normalizedFirestoreProjectId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _telemetry?.TrackEvent("auth_firestore_project_mismatch", new Dictionary<string, string>
                {
                    { "auth_project", normalizedAuthProjectId },
                    { "firestore_project", normalizedFirestoreProjectId },
                    { "operation", operation ?? "unknown" }
                });
            }
            catch (Exception)
            {
                // Non-fatal diagnostic signal.
            }
        }

        /// <summary>
        /// Reads the claims from the second dot-separated part of the token without verifying the
        /// token. It prefers aud and falls back to the text after the last slash in iss. Any
        /// decoding or JSON error returns null.
        /// </summary>
        private string? TryReadProjectIdFromIdToken(string? idToken)
        {
            if (string.IsNullOrWhiteSpace(idToken))
            {
                return null;
            }

            var tokenParts = idToken.Split('.');
            if (tokenParts.Length < 2)
            {
                return null;
            }

            try
            {
                var payload = tokenParts[1]
                    .Replace('-', '+')
                    .Replace('_', '/');

                // Base64url omits padding, so it is restored to a multiple of four. A length of 10
                // gives mod 2, and two "=" are added to make 12. A remainder of 1 is never valid
                // base64; FromBase64String throws and the method returns null.
                var mod = payload.Length % 4;
                if (mod > 0)
                {
                    payload = payload.PadRight(payload.Length + (4 - mod), '=');
                }

                var bytes = Convert.FromBase64String(payload);
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(bytes));
                var root = doc.RootElement;

                var aud = TryGetString(root, "aud");
                if (!string.IsNullOrWhiteSpace(aud))
                {
                    return aud.Trim();
                }

                var iss = TryGetString(root, "iss");
                if (!string.IsNullOrWhiteSpace(iss))
                {
                    // The marker bounds require at least one character after the last slash, so an
                    // iss ending in "/" yields null.
                    var marker = iss.LastIndexOf('/');
                    if (marker >= 0 && marker < iss.Length - 1)
                    {
                        return iss[(marker + 1)..].Trim();
                    }
                }
            }
            catch
            {
                // Intentionally ignored. This is diagnostic only.
            }

            return null;
        }

        private string BuildEndpointWithApiKey(string endpoint, string apiKey)
        {
            // The key is URL-escaped. The endpoint constants carry no query string, so "?key="
            // always starts the query.
            return endpoint + "?key=" + Uri.EscapeDataString(apiKey);
        }

        private bool IsTokenRefreshRequired()
        {
            var expiresAtRaw = ReadSettingAsString(ID_TOKEN_EXPIRES_AT_UTC_KEY);
            // A missing or unparsable expiry forces a refresh, so a session stored without an
            // expiry is refreshed on first use.
            if (string.IsNullOrWhiteSpace(expiresAtRaw))
            {
                return true;
            }

            // Reads back the round-trip "O" string that PersistSession writes, offset included.
            if (!DateTimeOffset.TryParse(expiresAtRaw, out var expiresAtUtc))
            {
                return true;
            }

            var now = DateTimeOffset.UtcNow;
            return now >= expiresAtUtc.Subtract(TOKEN_REFRESH_SAFETY_WINDOW);
        }

        /// <summary>
        /// Writes tokens, uid, expiry and flags in one closure, in one of three modes. A login
        /// (newSession with expectedSession) writes only while the snapshot is current, then starts
        /// a new tracked user. newSession without a snapshot starts the new user unconditionally. A
        /// refresh (newSession false) writes within the current session. The method returns false
        /// only in the first mode, when the snapshot is stale.
        /// </summary>
        private bool PersistSession(
            string idToken,
            string refreshToken,
            string uid,
            int expiresInSeconds,
            bool? isAnonymous = null,
            string? email = null,
            bool? isEmailVerified = null,
            bool newSession = true,
            AccountSessionTracker.Snapshot? expectedSession = null)
        {
            var persisted = () =>
            {
                SetSetting(ID_TOKEN_KEY, idToken);
                SetSetting(REFRESH_TOKEN_KEY, refreshToken);
                SetSetting(UID_KEY, uid);
                // Negative lifetimes clamp to zero, which makes the token due at once. For
                // example, expiresIn 3600 written at 10:00:00Z stores 11:00:00Z, and a refresh is
                // required from 10:55:00Z.
                var expiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(Math.Max(0, expiresInSeconds));
                SetSetting(ID_TOKEN_EXPIRES_AT_UTC_KEY, expiresAtUtc.ToString("O"));
                if (isAnonymous.HasValue)
                {
                    // bool.ToString writes "True" or "False", which ReadBooleanSetting later reads
                    // back with bool.TryParse.
                    SetSetting(IS_ANONYMOUS_KEY, isAnonymous.Value.ToString());
                }

                if (isEmailVerified.HasValue)
                {
                    SetSetting(EMAIL_VERIFIED_KEY, isEmailVerified.Value.ToString());
                }

                // A blank email removes the stored one. Anonymous sign-ups pass none, so a
                // previous account's email does not linger.
                if (string.IsNullOrWhiteSpace(email))
                {
                    RemoveSetting(EMAIL_KEY);
                }
                else
                {
                    SetSetting(EMAIL_KEY, email.Trim());
                }

                // Only non-anonymous writes that include an email update the last-known snapshot.
                // isEmailVerified == true treats a null flag as false.
                if (isAnonymous.HasValue && !isAnonymous.Value && !string.IsNullOrWhiteSpace(email))
                {
                    PersistLastKnownAccountIdentitySnapshot(uid, email, isEmailVerified == true);
                }

                // Raised inside the closure, so subscribers are notified only when the write
                // actually happens.
                RaiseAuthStateChanged();
            };
            // ApplyIfCurrent checks the snapshot and starts the new user in one step; a false
            // result means nothing was written.
            if (newSession && expectedSession != null)
            {
                // Login-initiated credentials exist only if the session that
                // started the login is still current at the instant of
                // writing.
                return Sessions.ApplyIfCurrent(expectedSession.Value, () => Sessions.BeginUser(uid, persisted));
            }

            if (newSession)
            {
                Sessions.BeginUser(uid, persisted);
            }
            else
            {
                Sessions.Run(persisted);
            }

            return true;
        }

        /// <summary>
        /// Looks in one store only: the injected dictionary if present, then packaged settings
        /// (token keys through the protected store), otherwise the in-memory file mirror under its
        /// lock. A local settings value that is not a string reads as null.
        /// </summary>
        internal string? ReadSettingAsString(string key)
        {
            // Injected store first (test seam).
            if (_injectedSettings != null)
            {
                return _injectedSettings.TryGetValue(key, out var injectedValue)
                    ? injectedValue
                    : null;
            }

            if (_isApplicationDataAvailable)
            {
                if (IsTokenSetting(key))
                {
                    return _protectedTokenSettings.Read(key);
                }

                return _localSettings!.Values.TryGetValue(key, out var value)
                    ? value as string
                    : null;
            }

            // Unpackaged fallback - settings are kept in memory and in an encrypted file.
            lock (_fileLock)
            {
                return _fileBasedSettings.TryGetValue(key, out var value)
                    ? value
                    : null;
            }
        }

        /// <summary>
        /// Both checks must pass: the package needs a non-blank family name, and LocalSettings must
        /// be reachable. Any exception from either check means unpackaged mode.
        /// </summary>
        private bool CheckApplicationDataAvailable()
        {
            try
            {
                // Primary check: Package identity.
                if (string.IsNullOrWhiteSpace(Windows.ApplicationModel.Package.Current?.Id?.FamilyName))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            // Secondary check. Current can throw in some unpackaged contexts.
            try
            {
                _ = Windows.Storage.ApplicationData.Current.LocalSettings;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// In file mode every call rewrites and re-encrypts the whole file, so persisting one
        /// session costs several full writes.
        /// </summary>
        internal void SetSetting(string key, string value)
        {
            if (_injectedSettings != null)
            {
                _injectedSettings[key] = value;
                return;
            }

            if (_isApplicationDataAvailable)
            {
                if (IsTokenSetting(key))
                {
                    _protectedTokenSettings.Write(key, value);
                    return;
                }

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
        /// In file mode the file is rewritten only when the key actually existed, so removing an
        /// absent key costs nothing.
        /// </summary>
        internal void RemoveSetting(string key)
        {
            if (_injectedSettings != null)
            {
                _injectedSettings.Remove(key);
                return;
            }

            if (_isApplicationDataAvailable)
            {
                if (IsTokenSetting(key))
                {
                    _protectedTokenSettings.Remove(key);
                    return;
                }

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
        /// Only these two keys go through the protected token store in packaged mode. In file mode
        /// the whole file is encrypted instead.
        /// </summary>
        private static bool IsTokenSetting(string key)
        {
            return key == ID_TOKEN_KEY || key == REFRESH_TOKEN_KEY;
        }

        /// <summary>
        /// Legacy migration takes precedence: if any legacy file existed, the encrypted file is
        /// deleted and not read. A CryptographicException empties memory and deletes the file, so
        /// the app starts with no session. Other errors are swallowed and leave the dictionary as
        /// it was, which is empty at construction.
        /// </summary>
        private void LoadSettingsFromFile()
        {
            try
            {
                if (TryMigrateAndDeleteLegacyPlaintextSettings())
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(_settingsFilePath) || !File.Exists(_settingsFilePath))
                {
                    return;
                }

                var protectedBytes = File.ReadAllBytes(_settingsFilePath);
                if (protectedBytes == null || protectedBytes.Length == 0)
                {
                    return;
                }

                var plainBytes = ProtectedData.Unprotect(protectedBytes, DPAPI_ENTROPY, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(plainBytes);
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                if (dict == null)
                {
                    return;
                }

                // Replaces the mirror with the file's contents and skips blank keys.
                _fileBasedSettings.Clear();
                foreach (var kvp in dict)
                {
                    if (!string.IsNullOrWhiteSpace(kvp.Key))
                    {
                        _fileBasedSettings[kvp.Key] = kvp.Value;
                    }
                }
            }
            catch (CryptographicException)
            {
                // Corrupt or unrecoverable ciphertext. Purge and continue.
                _fileBasedSettings.Clear();
                TryDeleteFile(_settingsFilePath);
            }
            catch (Exception)
            {
                // Intentionally ignored.
            }
        }

        /// <summary>
        /// An empty dictionary deletes the file instead of writing an empty one. Otherwise the JSON
        /// is protected for the current user and overwrites the file. Errors are swallowed, and the
        /// in-memory values stay as set.
        /// </summary>
        private void SaveSettingsToFile()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_settingsFilePath))
                {
                    return;
                }

                if (_fileBasedSettings.Count == 0)
                {
                    TryDeleteFile(_settingsFilePath);
                    return;
                }

                var json = JsonSerializer.Serialize(_fileBasedSettings, new JsonSerializerOptions
                {
                    WriteIndented = false
                });

                var protectedBytes = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(json),
                    DPAPI_ENTROPY,
                    DataProtectionScope.CurrentUser);

                File.WriteAllBytes(_settingsFilePath, protectedBytes);
            }
            catch (Exception)
            {
                // Intentionally ignored.
            }
        }

        /// <summary>
        /// Each existing legacy file gives up its two flags and is then deleted. If any was found,
        /// the encrypted file is also deleted, and only the extracted flags are written back. A
        /// true return makes LoadSettingsFromFile stop, so the app starts with no tokens and
        /// SignInAnonymouslyIfNeededAsync creates an anonymous session.
        /// </summary>
        private bool TryMigrateAndDeleteLegacyPlaintextSettings()
        {
            if (_legacySettingsFilePaths == null || _legacySettingsFilePaths.Length == 0)
            {
                return false;
            }

            var hadLegacy = false;
            foreach (var legacyPath in _legacySettingsFilePaths)
            {
                if (string.IsNullOrWhiteSpace(legacyPath) || !File.Exists(legacyPath))
                {
                    continue;
                }

                hadLegacy = true;
                TryExtractSafeLegacyMetadata(legacyPath);
                TryDeleteFile(legacyPath);
            }

            if (!hadLegacy)
            {
                return false;
            }

            // Legacy file format predates DPAPI hardening. Bearer tokens
            // are never migrated; the next sign-in re-authenticates
            // through the normal sign-in / anonymous-session flow.
            TryDeleteFile(_settingsFilePath);
            if (_fileBasedSettings.Count > 0)
            {
                SaveSettingsToFile();
            }

            return true;
        }

        /// <summary>
        /// Copies only the has-authenticated flag and the gate reason, and only non-blank values.
        /// Any read or JSON error leaves the dictionary unchanged.
        /// </summary>
        private void TryExtractSafeLegacyMetadata(string legacyPath)
        {
            try
            {
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(legacyPath));
                if (dict == null)
                {
                    return;
                }

                if (dict.TryGetValue(HAS_AUTHENTICATED_WITH_ACCOUNT_BEFORE_KEY, out var authFlagValue)
                    && !string.IsNullOrWhiteSpace(authFlagValue))
                {
                    _fileBasedSettings[HAS_AUTHENTICATED_WITH_ACCOUNT_BEFORE_KEY] = authFlagValue;
                }

                if (dict.TryGetValue(AUTHENTICATION_GATE_REASON_KEY, out var gateReasonValue)
                    && !string.IsNullOrWhiteSpace(gateReasonValue))
                {
                    _fileBasedSettings[AUTHENTICATION_GATE_REASON_KEY] = gateReasonValue;
                }
            }
            catch (Exception)
            {
                // Intentionally ignored.
            }
        }

        /// <summary>
        /// A blank path or a file that does not exist is a no-op. Delete errors are swallowed.
        /// </summary>
        private void TryDeleteFile(string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
                // Intentionally ignored.
            }
        }

        private void RaiseAuthStateChanged()
        {
            // Notification goes through Sessions.Notify rather than invoking the event directly.
            Sessions.Notify(RaiseAuthStateChangedCore);
        }

        private void RaiseAuthStateChangedCore()
        {
            // Exceptions from handlers are swallowed. In a multicast delegate, a throwing
            // subscriber also stops the subscribers after it from running.
            try { AuthStateChanged?.Invoke(); } catch (Exception) { /* intentionally ignored */ }
        }

        /// <summary>
        /// A blank or unparsable value returns the default. bool.TryParse ignores case, so "True"
        /// and "true" both read as true.
        /// </summary>
        internal bool ReadBooleanSetting(string key, bool defaultValue)
        {
            var value = ReadSettingAsString(key);
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            return bool.TryParse(value, out var parsed) ? parsed : defaultValue;
        }

        /// <summary>
        /// Does nothing without an email. A blank uid leaves the stored last-known uid untouched,
        /// while the email and verified flag are always written.
        /// </summary>
        private void PersistLastKnownAccountIdentitySnapshot(string? uid, string? email, bool isEmailVerified)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return;
            }

            SetSetting(LAST_KNOWN_ACCOUNT_EMAIL_KEY, email.Trim());
            if (!string.IsNullOrWhiteSpace(uid))
            {
                SetSetting(LAST_KNOWN_ACCOUNT_UID_KEY, uid.Trim());
            }

            SetSetting(LAST_KNOWN_ACCOUNT_EMAIL_VERIFIED_KEY, isEmailVerified.ToString());
        }

        private void PreserveCurrentAccountIdentitySnapshotIfAvailable()
        {
            var uid = CurrentUid;
            var email = CurrentEmail;
            // Anonymous sessions have no email, so no snapshot is taken and any earlier one is
            // kept.
            if (string.IsNullOrWhiteSpace(email))
            {
                return;
            }

            PersistLastKnownAccountIdentitySnapshot(uid, email, IsEmailVerified);
        }

        private string NormalizeEmail(string? email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return string.Empty;
            }

            // Trims and lowercases with the invariant culture, so the same address in mixed case
            // with stray spaces always maps to one stored form. Null or blank input becomes empty,
            // which IsValidEmailAddress rejects.
            return email.Trim().ToLowerInvariant();
        }

        private bool IsValidEmailAddress(string normalizedEmail)
        {
            if (string.IsNullOrWhiteSpace(normalizedEmail))
            {
                return false;
            }

            return EMAIL_ADDRESS_REGEX.IsMatch(normalizedEmail);
        }

        private string? ResolveFunctionsBaseUrl()
        {
            var local = ReadSettingAsString("firebaseFunctionsBaseUrl");
            var environment = Environment.GetEnvironmentVariable("FIREBASE_FUNCTIONS_BASE_URL");
            // The settings key and the environment variable both go to
            // FirebaseFunctionsOriginPolicy, which decides the resulting base URL.
            return FirebaseFunctionsOriginPolicy.Resolve(local, environment);
        }

        private async Task<(bool Success, int StatusCode, string ResponseBody)> PostJsonAsync(
            string url,
            string requestBody,
            string? bearerToken = null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            // A null body is sent as "{}". The bearer header is added only when a token is given.
            request.Content = new StringContent(requestBody ?? "{}", Encoding.UTF8, "application/json");

            if (!string.IsNullOrWhiteSpace(bearerToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            }

            // Non-success statuses come back in the tuple; transport exceptions and timeouts
            // propagate to the caller.
            using var response = await Transport.SendAsync(request);
            var responseBody = await response.Content.ReadAsStringAsync();
            return (response.IsSuccessStatusCode, (int)response.StatusCode, responseBody);
        }

        /// <summary>
        /// Resolves the base URL and, if asked, a token; a missing token fails before any request.
        /// It posts the raw payload first. If that is not accepted and is not a redirect, it posts
        /// again wrapped as {"data": payload}, the callable function shape. The enveloped error is
        /// preferred over the direct one. Exceptions are noted on the deletion tracker and become
        /// cloud_function_exception.
        /// </summary>
        private async Task<AuthActionResult> InvokeCloudFunctionAsync(
            string functionName,
            Dictionary<string, object?> payload,
            bool includeAuthToken,
            bool forceRefreshAuthToken = false,
            ACTDeletionOutcomeTracker? deletionOutcome = null)
        {
                var endpointResolution = TryResolveCloudFunctionBaseUrl(
                    includeAuthToken,
                    out var baseUrl);
                if (endpointResolution != null)
                {
                    return endpointResolution;
                }

            var url = baseUrl + "/" + functionName;

            string? idToken = null;
            if (includeAuthToken)
            {
                idToken = await GetValidIdTokenAsync(forceRefreshAuthToken);
                if (string.IsNullOrWhiteSpace(idToken))
                {
                    return AuthActionResult.Fail("Unable to verify your session right now. Please sign in again.", "missing_id_token");
                }
            }

            try
            {
                var requestBody = JsonSerializer.Serialize(payload ?? new Dictionary<string, object?>());
                var response = await PostJsonAsync(url, requestBody, idToken);
                string directPayloadError = null;
                // Accepted needs a 2xx status and a body without failure markers. Each response is
                // noted on the tracker whether or not it was accepted.
                var directAccepted = response.Success
                    && IsCloudFunctionPayloadSuccessful(response.ResponseBody, out directPayloadError);
                deletionOutcome?.NoteResponse(response.StatusCode, directAccepted);
                if (directAccepted)
                {
                    return AuthActionResult.Success(functionName + " succeeded.");
                }

                // The factory maps a redirect status to an error code, and a redirect ends the
                // call without the second post.
                var directRedirectError = FirebaseHttpClientFactory.GetCloudFunctionRedirectErrorCode(response.StatusCode);
                if (directRedirectError != null)
                {
                    return AuthActionResult.Fail(
                        "Account services returned an unexpected redirect.",
                        directRedirectError);
                }

                // Second request to the same function. A function that treated the first post as a
                // failure can therefore receive the same operation twice.
                var envelopedPayload = JsonSerializer.Serialize(new { data = payload ?? new Dictionary<string, object?>() });
                var envelopedResponse = await PostJsonAsync(url, envelopedPayload, idToken);
                string envelopedPayloadError = null;
                var envelopedAccepted = envelopedResponse.Success
                    && IsCloudFunctionPayloadSuccessful(envelopedResponse.ResponseBody, out envelopedPayloadError);
                deletionOutcome?.NoteResponse(envelopedResponse.StatusCode, envelopedAccepted);
                if (envelopedAccepted)
                {
                    return AuthActionResult.Success(functionName + " succeeded.");
                }

                var envelopedRedirectError = FirebaseHttpClientFactory.GetCloudFunctionRedirectErrorCode(envelopedResponse.StatusCode);
                if (envelopedRedirectError != null)
                {
                    return AuthActionResult.Fail(
                        "Account services returned an unexpected redirect.",
                        envelopedRedirectError);
                }

                // Uses the enveloped response's error first and falls back to the direct
                // response's error when that one is blank.
                var cloudError = ResolveCloudFunctionError(envelopedPayloadError, envelopedResponse.ResponseBody);
                if (string.IsNullOrWhiteSpace(cloudError))
                {
                    cloudError = ResolveCloudFunctionError(directPayloadError, response.ResponseBody);
                }

                return AuthActionResult.Fail(MapCloudFunctionErrorToUserMessage(cloudError), cloudError);
            }
            catch (Exception ex)
            {
                deletionOutcome?.NoteException(ex);
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "operation", "AuthService.InvokeCloudFunctionAsync" },
                    { "function", functionName },
                    { "error_type", ex.GetType().Name }
                });
                return AuthActionResult.Fail("Could not reach account services. Check your connection and try again.", "cloud_function_exception");
            }
        }

        /// <summary>
        /// Returns null with baseUrl set on success; otherwise it returns a failure and leaves
        /// baseUrl empty. The test-network switch is checked first. The bearer-origin check applies
        /// only when a token will be attached.
        /// </summary>
        private AuthActionResult? TryResolveCloudFunctionBaseUrl(
            bool includeAuthToken,
            out string baseUrl)
        {
            baseUrl = string.Empty;
            if (FirebaseFunctionsOriginPolicy.IsFunctionsNetworkDisabledForTesting())
            {
                return AuthActionResult.Fail(
                    "Cloud Functions network access is disabled for this test run.",
                    "functions_network_disabled_for_tests");
            }

            baseUrl = ResolveFunctionsBaseUrl();
            if (includeAuthToken
                && !FirebaseFunctionsOriginPolicy.CanAttachFirebaseBearerToken(baseUrl))
            {
                baseUrl = string.Empty;
                return AuthActionResult.Fail(
                    "Cloud Functions authentication is unavailable for this endpoint.",
                    "firebase_bearer_token_blocked_for_origin");
            }

            return null;
        }

        private string ResolveCloudFunctionError(string? payloadError, string responseBody)
        {
            if (!string.IsNullOrWhiteSpace(payloadError))
            {
                return payloadError;
            }

            return ExtractCloudFunctionErrorMessage(responseBody);
        }

        /// <summary>
        /// A blank body counts as success. A top-level error fails. Then the data or result object
        /// is examined: success false, ok false, a status containing ERROR or FAIL, or a nested
        /// error each fail with a message. For example {"data":{"status":"failed","message":"m"}}
        /// fails with "m". Bodies that are not JSON count as success.
        /// </summary>
        private bool IsCloudFunctionPayloadSuccessful(string responseBody, out string? payloadError)
        {
            payloadError = null;
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                return true;
            }

            try
            {
                using var document = JsonDocument.Parse(responseBody);
                var root = document.RootElement;

                // Firebase callable may return a top-level error object, even on HTTP 200.
                if (TryReadCloudFunctionError(root, out payloadError))
                {
                    return false;
                }

                // Callable responses wrap payload as {"data": {...}}.
                var envelopedData = GetCallablePayload(root);
                if (envelopedData.ValueKind != JsonValueKind.Object)
                {
                    return true;
                }

                // Only a JSON false counts. A string "false" or a missing property does not fail
                // the call.
                if (envelopedData.TryGetProperty("success", out var successNode) &&
                    successNode.ValueKind == JsonValueKind.False)
                {
                    payloadError = ReadCloudFunctionMessage(envelopedData) ?? "cloud_function_failed";
                    return false;
                }

                if (envelopedData.TryGetProperty("ok", out var okNode) &&
                    okNode.ValueKind == JsonValueKind.False)
                {
                    payloadError = ReadCloudFunctionMessage(envelopedData) ?? "cloud_function_failed";
                    return false;
                }

                if (envelopedData.TryGetProperty("status", out var statusNode) &&
                    statusNode.ValueKind == JsonValueKind.String)
                {
                    var status = (statusNode.GetString() ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(status))
                    {
                        var normalizedStatus = status.ToUpperInvariant();
                        // Treat only explicit failure markers as hard failures.
                        if (normalizedStatus.Contains("ERROR") || normalizedStatus.Contains("FAIL"))
                        {
                            payloadError = ReadCloudFunctionMessage(envelopedData) ?? status;
                            return false;
                        }
                    }
                }

                if (TryReadCloudFunctionError(envelopedData, out payloadError))
                {
                    return false;
                }
            }
            catch
            {
                // Some function endpoints return plain text/non-JSON; treat as success if HTTP success.
            }

            payloadError = null;
            return true;
        }

        /// <summary>
        /// Prefers data over result, and each must be an object. Otherwise the root itself is
        /// examined.
        /// </summary>
        private JsonElement GetCallablePayload(JsonElement root)
        {
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("data", out var data) &&
                data.ValueKind == JsonValueKind.Object)
            {
                return data;
            }

            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("result", out var result) &&
                result.ValueKind == JsonValueKind.Object)
            {
                return result;
            }

            return root;
        }

        /// <summary>
        /// A missing error property means no error. A non-blank string or an object's string
        /// message becomes the error, while a blank one means no error. Any other present error
        /// value, such as a number or an object without a string message, becomes
        /// "cloud_function_failed".
        /// </summary>
        private bool TryReadCloudFunctionError(JsonElement element, out string? error)
        {
            error = null;
            if (!element.TryGetProperty("error", out var errorNode))
            {
                return false;
            }

            if (errorNode.ValueKind == JsonValueKind.String)
            {
                error = errorNode.GetString();
                return !string.IsNullOrWhiteSpace(error);
            }

            if (errorNode.ValueKind == JsonValueKind.Object &&
                errorNode.TryGetProperty("message", out var messageNode) &&
                messageNode.ValueKind == JsonValueKind.String)
            {
                error = messageNode.GetString();
                return !string.IsNullOrWhiteSpace(error);
            }

            error = "cloud_function_failed";
            return true;
        }

        private string? ReadCloudFunctionMessage(JsonElement payload)
        {
            // message wins over errorCode. Null lets callers substitute their own default.
            if (payload.TryGetProperty("message", out var messageNode) &&
                messageNode.ValueKind == JsonValueKind.String)
            {
                return messageNode.GetString();
            }

            if (payload.TryGetProperty("errorCode", out var errorCodeNode) &&
                errorCodeNode.ValueKind == JsonValueKind.String)
            {
                return errorCodeNode.GetString();
            }

            return null;
        }

        /// <summary>
        /// Sends VERIFY_EMAIL through sendOobCode with the given token. A redirect fails
        /// immediately. An INVALID_ID_TOKEN error gets one retry with a token from
        /// GetValidIdTokenAsync(forceRefresh: true); the retry's error replaces the first. The last
        /// error is mapped for the user and kept as the code.
        /// </summary>
        private async Task<AuthActionResult> TrySendVerificationThroughFirebaseEndpointAsync(string idToken)
        {
            var apiKey = ResolveFirebaseWebApiKey();
            if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(idToken))
            {
                return AuthActionResult.Fail("Verification email could not be sent because authentication is not configured.", "missing_api_key_or_token");
            }

            var requestBody = JsonSerializer.Serialize(new
            {
                requestType = "VERIFY_EMAIL",
                idToken = idToken
            });

            var endpoint = BuildEndpointWithApiKey(SEND_OOB_CODE_ENDPOINT, apiKey);
            var response = await PostJsonAsync(endpoint, requestBody);
            if (response.Success)
            {
                return AuthActionResult.Success("Verification email sent.");
            }

            if (FirebaseHttpClientFactory.IsRedirectStatus(response.StatusCode))
            {
                return AuthActionResult.Fail(
                    "Verification email could not be sent because the service redirected unexpectedly.",
                    "firebase_redirect_not_allowed");
            }

            var firstError = ExtractFirebaseErrorMessage(response.ResponseBody);
            if (!string.IsNullOrWhiteSpace(firstError) &&
                firstError.ToUpperInvariant().Contains("INVALID_ID_TOKEN"))
            {
                var refreshedToken = await GetValidIdTokenAsync(forceRefresh: true);
                if (!string.IsNullOrWhiteSpace(refreshedToken))
                {
                    var retryBody = JsonSerializer.Serialize(new
                    {
                        requestType = "VERIFY_EMAIL",
                        idToken = refreshedToken
                    });

                    var retryResponse = await PostJsonAsync(endpoint, retryBody);
                    if (retryResponse.Success)
                    {
                        return AuthActionResult.Success("Verification email sent.");
                    }

                    firstError = ExtractFirebaseErrorMessage(retryResponse.ResponseBody);
                }
            }

            return AuthActionResult.Fail(MapFirebaseErrorToUserMessage(firstError), firstError);
        }

        /// <summary>
        /// Looks up the account for the token and reads the first user. The answer must name the
        /// captured session's uid, and the session must still be current, before the uid,
        /// verification, anonymous flag and email are stored. A non-anonymous result also updates
        /// the last-known snapshot.
        /// </summary>
        private async Task<bool> RefreshAccountProfileAsync(string idToken)
        {
            var profileSession = Sessions.Capture();
            var apiKey = ResolveFirebaseWebApiKey();
            if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(idToken))
            {
                return false;
            }

            var requestBody = JsonSerializer.Serialize(new { idToken = idToken });
            var endpoint = BuildEndpointWithApiKey(LOOKUP_ACCOUNT_ENDPOINT, apiKey);
            var response = await PostJsonAsync(endpoint, requestBody);
            if (!response.Success)
            {
                return false;
            }

            if (!TryParseAccountLookupResponse(
                    response.ResponseBody,
                    out var emailVerified,
                    out var isAnonymous,
                    out var email,
                    out var uid))
            {
                return false;
            }

            // A lookup result names the account it answered for, and that
            // account must still be the current session's.
            if (!string.IsNullOrWhiteSpace(uid)
                && !string.Equals(uid, profileSession.Uid, StringComparison.Ordinal))
            {
                return false;
            }

            return Sessions.ApplyIfCurrent(profileSession, () =>
            {
                if (!string.IsNullOrWhiteSpace(uid)
                    && !string.Equals(uid, CurrentUid, StringComparison.Ordinal))
                {
                    SetSetting(UID_KEY, uid);
                }
                SetSetting(EMAIL_VERIFIED_KEY, emailVerified.ToString());
                SetSetting(IS_ANONYMOUS_KEY, isAnonymous.ToString());

                if (string.IsNullOrWhiteSpace(email))
                {
                    RemoveSetting(EMAIL_KEY);
                }
                else
                {
                    SetSetting(EMAIL_KEY, email.Trim());
                }

                if (!isAnonymous)
                {
                    PersistLastKnownAccountIdentitySnapshot(uid, email, emailVerified);
                }

                RaiseAuthStateChanged();
            });
        }

        private async Task EnsureUserDocumentForCurrentSessionAsync()
        {
            // User document creation is best effort. Its failures are swallowed and setup
            // continues.
            try { await UserDocumentService.Instance.InitializeUserAsync(); } catch (Exception) { /* intentionally ignored */ }
        }

        /// <summary>
        /// Each awaited step is followed by a session check, and a stale session returns
        /// account_session_changed without further steps. Device limit and cooldown codes roll the
        /// session back to anonymous. Other device failures still start progress sync and the
        /// deactivation listener and return success with the device message appended. Progress sync
        /// failure also rolls back.
        /// </summary>
        private async Task<AuthActionResult> CompletePostEmailAuthSetupAsync(string successMessage)
        {
            var setupSession = Sessions.Capture();
            // Every step below re-checks that the setup still belongs to the
            // session that created the credentials.

            await RefreshEmailVerificationStatusAsync();
            if (!Sessions.IsCurrent(setupSession))
            {
                return AuthActionResult.Fail(
                    "The account session changed. Please sign in again.",
                    "account_session_changed");
            }

            // Sets the has-authenticated flag and clears the gate reason only after the first
            // session check, so a stale setup cannot clear a newer session's gate.
            SetAuthenticatedWithAccountBeforeFlag();
            await EnsureUserDocumentForCurrentSessionAsync();
            if (!Sessions.IsCurrent(setupSession))
            {
                return AuthActionResult.Fail(
                    "The account session changed. Please sign in again.",
                    "account_session_changed");
            }

            await EntitlementService.Instance.RefreshEntitlementAsync();
            if (!Sessions.IsCurrent(setupSession))
            {
                return AuthActionResult.Fail(
                    "The account session changed. Please sign in again.",
                    "account_session_changed");
            }

            // Always attempt to register / refresh this device on
            // successful sign-in.
            var deviceRegistration = await DeviceManagementService.Instance.RegisterDeviceAsync();
            if (!Sessions.IsCurrent(setupSession))
            {
                return AuthActionResult.Fail(
                    "The account session changed. Please sign in again.",
                    "account_session_changed");
            }

            if (!deviceRegistration.IsSuccess)
            {
                // Only these two error codes block the login. Every other registration failure
                // lets it continue.
                if (string.Equals(deviceRegistration.ErrorCode, "device_limit_reached", StringComparison.Ordinal)
                    || string.Equals(deviceRegistration.ErrorCode, "device_cooldown_active", StringComparison.Ordinal))
                {
                    // The rollback clears credentials only while setupSession is still current,
                    // then starts an anonymous session.
                    await RollBackSessionAfterBlockedDeviceRegistrationAsync(setupSession);
                    return AuthActionResult.Fail(deviceRegistration.UserMessage, deviceRegistration.ErrorCode);
                }
                // Non-blocking — auth still succeeded, but the device
                // registry didn't get the new entry.
                var rollbackResult = await StartProgressSyncOrRollBackAsync(
                    () => ProgressSyncManager.Instance.OnSignInAsync(setupSession.Uid, setupSession),
                    () => RollBackSessionAfterBlockedDeviceRegistrationAsync(setupSession));
                // Non-null means progress sync could not switch to this account and the rollback
                // already ran.
                if (rollbackResult != null)
                {
                    return rollbackResult;
                }
                // Cancelled sync setup must not mark the session as
                // successful or start listeners for the logged-out account.
                if (!Sessions.IsCurrent(setupSession))
                {
                    return AuthActionResult.Fail(
                        "The account session changed. Please sign in again.",
                        "account_session_changed");
                }

                await DeviceManagementService.Instance.StartDeactivationListenerAsync();
                if (!Sessions.IsCurrent(setupSession))
                {
                    return AuthActionResult.Fail(
                        "The account session changed. Please sign in again.",
                        "account_session_changed");
                }

                // Joins both messages with a space, so the user sees that sign-in worked and why
                // the device was not registered.
                return AuthActionResult.Success(
                    successMessage + " " + deviceRegistration.UserMessage);
            }

            // The registered-device path: progress sync must start or the session is rolled back.
            var progressRollback = await StartProgressSyncOrRollBackAsync(
                () => ProgressSyncManager.Instance.OnSignInAsync(setupSession.Uid, setupSession),
                () => RollBackSessionAfterBlockedDeviceRegistrationAsync(setupSession));
            if (progressRollback != null)
            {
                return progressRollback;
            }

            // Cancelled sync setup must not mark the session as successful.
            if (!Sessions.IsCurrent(setupSession))
            {
                return AuthActionResult.Fail(
                    "The account session changed. Please sign in again.",
                    "account_session_changed");
            }

            return AuthActionResult.Success(successMessage);
        }

        internal const string LOCAL_PROGRESS_SWITCH_FAILED_MESSAGE =
            "We couldn't switch accounts on this PC. Please try signing in again.";

        /// <summary>
        /// Returns null when startSync reports true. Otherwise it awaits rollBack and returns
        /// local_progress_switch_failed. Exceptions from either delegate propagate to the caller.
        /// </summary>
        internal static async Task<AuthActionResult?> StartProgressSyncOrRollBackAsync(
            Func<Task<bool>> startSync,
            Func<Task> rollBack)
        {
            if (await startSync())
            {
                return null;
            }

            await rollBack();
            return AuthActionResult.Fail(LOCAL_PROGRESS_SWITCH_FAILED_MESSAGE, "local_progress_switch_failed");
        }

        /// <summary>
        /// Does nothing when the snapshot is no longer current. Otherwise it clears the session,
        /// stops the listener and progress sync for that snapshot, resets entitlements and starts
        /// an anonymous session, whose result is ignored. Exceptions are tracked and swallowed.
        /// </summary>
        private async Task RollBackSessionAfterBlockedDeviceRegistrationAsync(AccountSessionTracker.Snapshot departing)
        {
            try
            {
                if (!Sessions.ApplyIfCurrent(departing, ClearPersistedSession))
                {
                    // A different session owns the visible session now;
                    // this caller must not sign out or fall back to anonymous.
                    return;
                }

                DeviceManagementService.Instance.StopDeactivationListener();
                ProgressSyncManager.Instance.OnSignOut(departing);
                EntitlementService.Instance.ResetToFreeAccess(departing);
                await SignInAnonymouslyIfNeededAsync();
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "operation", "AuthService.RollBackSessionAfterBlockedDeviceRegistrationAsync" },
                    { "error_type", ex.GetType().Name }
                });
            }
        }

        /// <summary>
        /// Marks that an account login has happened and clears any gate reason such as
        /// "accountDeleted".
        /// </summary>
        private void SetAuthenticatedWithAccountBeforeFlag()
        {
            SetSetting(HAS_AUTHENTICATED_WITH_ACCOUNT_BEFORE_KEY, bool.TrueString);
            RemoveSetting(AUTHENTICATION_GATE_REASON_KEY);
        }

        /// <summary>
        /// Detaches the full-run host and deletes the ACT profile cache before the guarded steps.
        /// Exceptions from these two calls therefore propagate instead of returning false.
        /// deleteWholeDatabase closes the full-run store and deletes the database file; otherwise
        /// only the progress tables are cleared.
        /// </summary>
        internal static Task<bool> ClearLocalProgressAsync(bool deleteWholeDatabase)
        {
            FullRunHost.Shared.Detach();

            ACTProfileStore.DeleteCacheFile(
                ACTProfileStore.DefaultTestPath);

            Func<bool> clearLessonProgress = () => UserProgressService.Instance.ClearAllProgress();
            return ClearLocalProgressAsync(
                clearLessonProgress,
                deleteWholeDatabase
                    ? async () =>
                    {
                        await FullRunProgressStore.CloseAsync();
                        await new DatabaseService().DeleteDatabaseFileForDebugAsync();
                    }
                    : () => new DatabaseService().ClearProgressTablesAsync());
        }

        /// <summary>
        /// Both steps always run, and either one failing or throwing makes the result false. For
        /// example, if the lesson clear throws and the database step succeeds, the database is
        /// still cleared but the method returns false.
        /// </summary>
        internal static async Task<bool> ClearLocalProgressAsync(
            Func<bool> clearLessonProgress,
            Func<Task> deleteDatabase)
        {
            var cleared = true;
            try
            {
                if (!clearLessonProgress())
                {
                    cleared = false;
                }
            }
            catch (Exception)
            {
                cleared = false;
            }

            try
            {
                await deleteDatabase();
            }
            catch (Exception)
            {
                cleared = false;
            }

            return cleared;
        }

        /// <summary>
        /// Substring checks in order, and the first match wins. The linking-policy case sits before
        /// the general OPERATION_NOT_ALLOWED case, so it gets its own message. For example,
        /// INVALID_LOGIN_CREDENTIALS gives "Email or password is incorrect." Unknown or null errors
        /// get the generic message.
        /// </summary>
        private string MapFirebaseErrorToUserMessage(string? firebaseError)
        {
            var normalized = (firebaseError ?? string.Empty).Trim().ToUpperInvariant();

            if (normalized.Contains("EMAIL_EXISTS"))
            {
                return "This email is already in use.";
            }

            if (normalized.Contains("INVALID_PASSWORD") ||
                normalized.Contains("EMAIL_NOT_FOUND") ||
                normalized.Contains("INVALID_LOGIN_CREDENTIALS"))
            {
                return "Email or password is incorrect.";
            }

            if (normalized.Contains("USER_DISABLED"))
            {
                return "This account is disabled. Contact support for help.";
            }

            if (normalized.Contains("WEAK_PASSWORD"))
            {
                return "Password must be at least 8 characters.";
            }

            if (normalized.Contains("INVALID_EMAIL"))
            {
                return "Please enter a valid email address.";
            }

            if (normalized.Contains("INVALID_API_KEY") ||
                normalized.Contains("API_KEY_INVALID") ||
                normalized.Contains("PROJECT_NOT_FOUND") ||
                normalized.Contains("APP_NOT_AUTHORIZED"))
            {
                return "Authentication is misconfigured. Check Firebase API key and project settings.";
            }

            if (normalized.Contains("OPERATION_NOT_ALLOWED") &&
                normalized.Contains("VERIFY THE NEW EMAIL BEFORE CHANGING EMAIL"))
            {
                return "Your Firebase policy blocks anonymous account linking. The app will create a new account session instead.";
            }

            if (normalized.Contains("OPERATION_NOT_ALLOWED") ||
                normalized.Contains("PASSWORD_LOGIN_DISABLED") ||
                normalized.Contains("CONFIGURATION_NOT_FOUND"))
            {
                return "Email/password authentication is not enabled for this Firebase project.";
            }

            if (normalized.Contains("TOO_MANY_ATTEMPTS") || normalized.Contains("TOO_MANY_ATTEMPTS_TRY_LATER"))
            {
                return "Too many attempts. Wait a moment and try again.";
            }

            if (normalized.Contains("NETWORK") || normalized.Contains("TIMEOUT"))
            {
                return "Network connection failed. Check your internet and try again.";
            }

            if (normalized.Contains("TOKEN_EXPIRED") || normalized.Contains("INVALID_ID_TOKEN"))
            {
                return "Your session expired. Please sign in again.";
            }

            return "Authentication failed. Please try again.";
        }

        /// <summary>
        /// Precedence: errorCode, a string error, then error.errorCode, error.code and
        /// error.message, then top-level code and message. A blank body gives
        /// "cloud_function_failed". A body that does not parse, or that has none of these fields,
        /// is returned raw.
        /// </summary>
        private string ExtractCloudFunctionErrorMessage(string? responseBody)
        {
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                return "cloud_function_failed";
            }

            try
            {
                using var document = JsonDocument.Parse(responseBody);
                var root = document.RootElement;

                if (root.TryGetProperty("errorCode", out var errorCodeNode) &&
                    errorCodeNode.ValueKind == JsonValueKind.String)
                {
                    return errorCodeNode.GetString();
                }

                if (root.TryGetProperty("error", out var errorNode))
                {
                    if (errorNode.ValueKind == JsonValueKind.String)
                    {
                        return errorNode.GetString();
                    }

                    if (errorNode.ValueKind == JsonValueKind.Object &&
                        errorNode.TryGetProperty("errorCode", out var nestedCodeNode) &&
                        nestedCodeNode.ValueKind == JsonValueKind.String)
                    {
                        return nestedCodeNode.GetString();
                    }

                    if (errorNode.ValueKind == JsonValueKind.Object &&
                        errorNode.TryGetProperty("code", out var nestedNode) &&
                        nestedNode.ValueKind == JsonValueKind.String)
                    {
                        return nestedNode.GetString();
                    }

                    if (errorNode.ValueKind == JsonValueKind.Object &&
                        errorNode.TryGetProperty("message", out var nestedMessageNode) &&
                        nestedMessageNode.ValueKind == JsonValueKind.String)
                    {
                        return nestedMessageNode.GetString();
                    }
                }

                if (root.TryGetProperty("code", out var codeNode) &&
                    codeNode.ValueKind == JsonValueKind.String)
                {
                    return codeNode.GetString();
                }

                if (root.TryGetProperty("message", out var messageNode) &&
                    messageNode.ValueKind == JsonValueKind.String)
                {
                    return messageNode.GetString();
                }
            }
            catch
            {
                // Intentionally ignored.
            }

            return responseBody;
        }

        /// <summary>
        /// Order matters: EMAIL_NOT_FOUND is tested before the bare NOT_FOUND, so it means a
        /// missing account rather than a missing endpoint. PERMISSION also matches codes such as
        /// "permission-denied" after uppercasing.
        /// </summary>
        private string MapCloudFunctionErrorToUserMessage(string? cloudError)
        {
            var normalized = (cloudError ?? string.Empty).ToUpperInvariant();

            if (normalized.Contains("EMAIL_NOT_FOUND") || normalized.Contains("USER-NOT-FOUND"))
            {
                return "No account found with this email.";
            }

            if (normalized.Contains("INVALID_EMAIL"))
            {
                return "Please enter a valid email address.";
            }

            if (normalized.Contains("EMAIL_EXISTS"))
            {
                return "This email is already in use.";
            }

            if (normalized.Contains("UNAUTHENTICATED") || normalized.Contains("PERMISSION"))
            {
                return "Your session is no longer valid. Please sign in again.";
            }

            if (normalized.Contains("NOT_FOUND"))
            {
                return "Account service endpoint was not found. Contact support if this continues.";
            }

            if (normalized.Contains("TIMEOUT") || normalized.Contains("NETWORK"))
            {
                return "Could not reach account services. Check your internet and try again.";
            }

            return "Account service request failed. Please try again.";
        }

        /// <summary>
        /// Unlike the email parser, this one requires a positive expiresIn and has no refresh-token
        /// fallback. Any JSON error, including a null body, returns false with the outputs left at
        /// their defaults.
        /// </summary>
        private bool TryParseAnonymousSignInResponse(
            string? json,
            out string? idToken,
            out string? refreshToken,
            out string? uid,
            out int expiresInSeconds)
        {
            idToken = null;
            refreshToken = null;
            uid = null;
            expiresInSeconds = 0;

            try
            {
                using var doc = JsonDocument.Parse(json!);
                var root = doc.RootElement;

                idToken = TryGetString(root, "idToken");
                refreshToken = TryGetString(root, "refreshToken");
                uid = TryGetString(root, "localId");
                expiresInSeconds = TryGetInt(root, "expiresIn");

                return !string.IsNullOrWhiteSpace(idToken)
                       && !string.IsNullOrWhiteSpace(refreshToken)
                       && !string.IsNullOrWhiteSpace(uid)
                       && expiresInSeconds > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A missing refreshToken falls back to the stored one, as update responses may omit it. A
        /// missing or non-positive expiresIn becomes 3600, and email is optional. Success needs a
        /// non-blank ID token, refresh token and uid.
        /// </summary>
        private bool TryParseEmailAuthResponse(
            string? json,
            out string? idToken,
            out string? refreshToken,
            out string? uid,
            out int expiresInSeconds,
            out string? email)
        {
            idToken = null;
            refreshToken = null;
            uid = null;
            expiresInSeconds = 0;
            email = null;

            try
            {
                using var doc = JsonDocument.Parse(json!);
                var root = doc.RootElement;

                idToken = TryGetString(root, "idToken");
                refreshToken = TryGetString(root, "refreshToken") ?? ReadSettingAsString(REFRESH_TOKEN_KEY);
                uid = TryGetString(root, "localId");
                expiresInSeconds = TryGetInt(root, "expiresIn");
                email = TryGetString(root, "email");
                if (expiresInSeconds <= 0)
                {
                    expiresInSeconds = 3600;
                }

                return !string.IsNullOrWhiteSpace(idToken)
                       && !string.IsNullOrWhiteSpace(refreshToken)
                       && !string.IsNullOrWhiteSpace(uid);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads only the first entry of users, and an empty or missing array fails. Missing
        /// booleans default to false. Success needs only a non-blank localId.
        /// </summary>
        private bool TryParseAccountLookupResponse(
            string? json,
            out bool emailVerified,
            out bool isAnonymous,
            out string? email,
            out string? uid)
        {
            emailVerified = false;
            isAnonymous = false;
            email = null;
            uid = null;

            try
            {
                using var doc = JsonDocument.Parse(json!);
                var root = doc.RootElement;
                if (!root.TryGetProperty("users", out var users) || users.ValueKind != JsonValueKind.Array || users.GetArrayLength() == 0)
                {
                    return false;
                }

                var user = users[0];
                email = TryGetString(user, "email");
                uid = TryGetString(user, "localId");
                emailVerified = TryGetBool(user, "emailVerified", false);
                isAnonymous = TryGetBool(user, "isAnonymous", false);

                return !string.IsNullOrWhiteSpace(uid);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The secure token endpoint uses snake_case names. All four values must be present, with a
        /// positive expiry, or the refresh is abandoned.
        /// </summary>
        private bool TryParseRefreshTokenResponse(
            string? json,
            out string? idToken,
            out string? refreshToken,
            out string? uid,
            out int expiresInSeconds)
        {
            idToken = null;
            refreshToken = null;
            uid = null;
            expiresInSeconds = 0;

            try
            {
                using var doc = JsonDocument.Parse(json!);
                var root = doc.RootElement;

                idToken = TryGetString(root, "id_token");
                refreshToken = TryGetString(root, "refresh_token");
                uid = TryGetString(root, "user_id");
                expiresInSeconds = TryGetInt(root, "expires_in");

                return !string.IsNullOrWhiteSpace(idToken)
                       && !string.IsNullOrWhiteSpace(refreshToken)
                       && !string.IsNullOrWhiteSpace(uid)
                       && expiresInSeconds > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A missing property or one that is not a string returns null, so numbers and objects
        /// never pass as strings.
        /// </summary>
        private string? TryGetString(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var value))
            {
                return null;
            }
            if (value.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            return value.GetString();
        }

        /// <summary>
        /// Accepts a JSON number within int range or a numeric string, for example "3600" gives
        /// 3600. Anything else gives 0, which the parsers treat as missing.
        /// </summary>
        private int TryGetInt(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var value))
            {
                return 0;
            }
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsedNumber))
            {
                return parsedNumber;
            }
            if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var parsedString))
            {
                return parsedString;
            }

            return 0;
        }

        /// <summary>
        /// Accepts JSON true or false, or a string that bool.TryParse reads. Anything else returns
        /// the caller's default.
        /// </summary>
        private bool TryGetBool(JsonElement element, string propertyName, bool defaultValue)
        {
            if (!element.TryGetProperty(propertyName, out var value))
            {
                return defaultValue;
            }

            if (value.ValueKind == JsonValueKind.True)
            {
                return true;
            }
            if (value.ValueKind == JsonValueKind.False)
            {
                return false;
            }
            if (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var parsedString))
            {
                return parsedString;
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns error.message when it is a string, and the raw body otherwise. A null body makes
        /// Parse throw, and the catch returns null.
        /// </summary>
        private string? ExtractFirebaseErrorMessage(string? responseBody)
        {
            try
            {
                using var doc = JsonDocument.Parse(responseBody!);
                if (!doc.RootElement.TryGetProperty("error", out var errorNode))
                {
                    return responseBody;
                }

                if (errorNode.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
                {
                    return message.GetString();
                }

                return responseBody;
            }
            catch
            {
                return responseBody;
            }
        }
        #endregion

        /// <summary>Immutable result for UI-facing auth operations.</summary>
        public sealed class AuthActionResult
        {
            public bool IsSuccess { get; }
            public string UserMessage { get; }
            public string? ErrorCode { get; }

            /// <summary>
            /// Private constructor: instances come only from Success, which always has a null
            /// ErrorCode, and Fail, whose code is optional.
            /// </summary>
            private AuthActionResult(bool isSuccess, string userMessage, string? errorCode)
            {
                IsSuccess = isSuccess;
                UserMessage = userMessage;
                ErrorCode = errorCode;
            }

            public static AuthActionResult Success(string userMessage) => new(true, userMessage, null);

            public static AuthActionResult Fail(string userMessage, string? errorCode = null)
                => new(false, userMessage, errorCode);
        }
    }
}
