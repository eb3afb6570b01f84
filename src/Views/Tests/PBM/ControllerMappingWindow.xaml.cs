/*
 * Hosts the controller-mapping window for the DLT or RC simulator. It lets the user manage
 * controller profiles and watch a live preview of the mapped inputs. The constructor subscribes to
 * the shared ControllerManager, builds the bound collections and creates two dispatcher timers. It
 * then starts InitializeAsync, which shows a loading panel, initializes the manager within a
 * ten-second budget, wraps the saved profiles in view models, picks a profile to load and starts
 * the timers. The 20 ms timer feeds controller input into previewState and moves the preview
 * elements. The 100 ms timer refreshes mapping status and the per-profile flags. The profile
 * buttons change ActiveProfile, IsEditingProfile and the local selectedProfile, save through the
 * manager and show a banner that hides itself, and closing the window unregisters it and disposes
 * the timers and event subscriptions.
 */
using QuadeLia.Controllers.Models;
using static QuadeLia.Controllers.Models.DefaultControllerMappings;
using QuadeLia.Controllers.Services;
using QuadeLia.Services;
using QuadeLia.Views.Tests.PBM.ControllerMapping.Models;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;

namespace QuadeLia.Views.Tests.PBM
{
    namespace ControllerMapping
    {
        /// <summary>
        /// Enhanced Controller Mapping Window with improved UI and functionality
        /// </summary>
        public sealed partial class ControllerMappingWindow : Window, INotifyPropertyChanged, IDisposable
        {
            #region Fields and Properties

            /// <summary>
            /// Shared instance taken from ControllerManager.Instance. The window reads its
            /// Controllers, Profiles and connection state, and writes ActiveProfile and
            /// IsEditingProfile on it, so anything else holding the same instance sees those
            /// writes.
            /// </summary>
            private readonly ControllerManager controllerManager;
            /// <summary>
            /// Drives OnUpdateTimerTick every 20 ms. It is created from the constructing thread's
            /// dispatcher queue, so its ticks run on the UI thread and may touch elements directly.
            /// It is started only at the end of PerformRestOfInitializationAsync.
            /// </summary>
            private readonly DispatcherQueueTimer updateTimer;
            /// <summary>
            /// Fixed for the window's lifetime. It selects the title and the help sections, and
            /// decides whether the DLT completeness checks apply when creating, loading or leaving
            /// with a profile.
            /// </summary>
            private readonly QuadeLia.Views.Tests.PBM.ControllerMapping.Models.SimulatorType simulatorType;
            /// <summary>
            /// Live snapshot that every preview visual reads. It is filled from controller input on
            /// each 20 ms tick, has its mapping flags refreshed every 100 ms by
            /// UpdateDLTMappingStatus, and is reset from a profile, or from null, whenever a
            /// profile is loaded.
            /// </summary>
            private SimulatorPreviewState previewState;
            /// <summary>
            /// The profile row this window treats as selected, compared with profiles by Id.
            /// UpdateProfileStates keeps it in step with controllerManager.ActiveProfile. It
            /// becomes null when its profile is deleted or stops matching the connected
            /// controllers.
            /// </summary>
            private ControllerProfileViewModel selectedProfile;
            /// <summary>
            /// Flips on each help-button click to choose between the help panel and the settings
            /// panel.
            /// </summary>
            private bool isHelpVisible = false;
            /// <summary>
            /// Supplies the DLT left and right button mapped flags used by
            /// AreRequiredMappingsComplete and GetMissingRequiredMappings. It is refreshed together
            /// with previewState in UpdateDLTMappingStatus.
            /// </summary>
            private DLTMappingStatusTracker statusTracker;
            /// <summary>
            /// Drives OnStatusUpdateTimerTick every 100 ms, on the same UI dispatcher queue as
            /// updateTimer.
            /// </summary>
            private readonly DispatcherQueueTimer statusUpdateTimer;
            /// <summary>
            /// Token source for the banner currently shown. Each new notification cancels the
            /// previous source, so an older four-second auto-hide cannot collapse a newer banner.
            /// </summary>
            private CancellationTokenSource notificationCancellation;
            /// <summary>
            /// Makes Dispose idempotent. The second and later calls from Closed, the finalizer or a
            /// direct call do nothing.
            /// </summary>
            private bool _disposed = false;
            /// <summary>
            /// The brushes are created once and reused by the 20 ms and 500 ms updates instead of
            /// being allocated per tick. activeBrush is fully opaque (alpha 255), and inactiveBrush
            /// has the same colour channels at alpha 51, about 20% opacity.
            /// </summary>
            private readonly SolidColorBrush activeBrush;
            private readonly SolidColorBrush inactiveBrush;
            /// <summary>
            /// The same colour channels at alpha 180, roughly 70% opacity, used to fill a canvas
            /// DLT button indicator while it is held.
            /// </summary>
            private readonly SolidColorBrush dltButtonPressedBrush;
            private readonly SolidColorBrush transparentBrush;
            private readonly SolidColorBrush darkBlueBrush;
            /// <summary>
            /// Time of the last compact status-circle refresh. UpdatePreviewVisuals compares
            /// against it so the circles are refreshed at most every 500 ms rather than every 20
            /// ms.
            /// </summary>
            private DateTime lastStatusIndicatorUpdate = DateTime.Now;
            /// <summary>
            /// Time of the last UpdateProfileStates call from the 20 ms tick, which holds that call
            /// to once every two seconds.
            /// </summary>
            private DateTime lastProfileUpdateTime = DateTime.Now;

            // Event handler references for cleanup
            private PropertyChangedEventHandler? controllerManagerPropertyChangedHandler;
            /// <summary>
            /// The lambdas are kept in fields because removing a handler needs the same delegate
            /// instance. Dispose uses these references to detach both from the long-lived
            /// ControllerManager.
            /// </summary>
            private EventHandler? controllerManagerProfilesSavedHandler;

            /// <summary>
            /// View models wrapping controllerManager.Profiles, one per profile.
            /// PerformRestOfInitializationAsync rebuilds this list, and the button handlers add to
            /// it and remove from it.
            /// </summary>
            private ObservableCollection<ControllerProfileViewModel> profiles;
            private ObservableCollection<ControllerInput> controllers;
            private ObservableCollection<DefaultProfile> standardProfiles;

#pragma warning disable WME0000 // x:Bind shouldn't set properties or fields
            /// <summary>
            /// Replacing the collection moves the CollectionChanged subscription to the new
            /// instance, so only the current list drives UpdateUIState.
            /// </summary>
            public ObservableCollection<ControllerProfileViewModel> Profiles
            {
                get => profiles;
                set
                {
                    // Detach from the outgoing list so edits to it no longer refresh this window's
                    // empty-state panels.
                    if (profiles != null)
                    {
                        profiles.CollectionChanged -= OnProfilesCollectionChanged;
                    }

                    profiles = value;

                    if (profiles != null)
                    {
                        profiles.CollectionChanged += OnProfilesCollectionChanged;
                    }

                    // Raised explicitly so x:Bind re-reads the property after a replacement,
                    // because a plain field assignment gives the binding no signal.
                    OnPropertyChanged(nameof(Profiles));
                }
            }
            public ObservableCollection<ControllerInput> Controllers
            {
                get => controllers;
                set
                {
                    // Don't subscribe to a completely replaced collection - it defeats the purpose of live binding
                    // The ControllerManager.Controllers collection is stable and shouldn't change
                    controllers = value;
                    OnPropertyChanged(nameof(Controllers));
                }
            }
            
            /// <summary>
            /// Filled in the constructor with a new ObservableCollection copied from
            /// DefaultControllerMappings.AllProfiles. Clearing it in Dispose therefore leaves the
            /// source list intact.
            /// </summary>
            public ObservableCollection<DefaultProfile> StandardProfiles
            {
                get => standardProfiles;
                set
                {
                    standardProfiles = value;
                    OnPropertyChanged(nameof(StandardProfiles));
                }
            }

            /// <summary>
            /// Backing value for ProfilesMinHeight. It starts at 0 until EnsureProfilesMinHeight
            /// first runs.
            /// </summary>
            private double profilesMinHeight;
            /// <summary>
            /// Height of one profile card plus ProfileRowGap, cached after the first successful
            /// measurement. A value of 0 or less means it has not been measured yet.
            /// </summary>
            private double cachedProfileRowHeight;
            /// <summary>
            /// Spacing added below each card when turning a card height into a row height. For
            /// example, a 64-pixel card gives a 72-pixel row.
            /// </summary>
            private const double ProfileRowGap = 8;

            /// <summary>
            /// Minimum height for the profiles list host — enough for two profile rows.
            /// Bound through x:Bind ProfilesMinHeight.
            /// </summary>
            public double ProfilesMinHeight
            {
                get => profilesMinHeight;
                set
                {
                    // Changes of 0.5 or less are ignored. A SizeChanged-driven recompute that
                    // lands on nearly the same value (144 versus 144.3) therefore raises no
                    // notification and starts no further layout pass.
                    if (Math.Abs(profilesMinHeight - value) > 0.5)
                    {
                        profilesMinHeight = value;
                        OnPropertyChanged(nameof(ProfilesMinHeight));
                    }
                }
            }
#pragma warning restore WME0000

            #endregion

            #region INotifyPropertyChanged Implementation

            public event PropertyChangedEventHandler? PropertyChanged;

            /// <summary>
            /// The callers in this file all pass nameof explicitly. CallerMemberName would supply
            /// the calling member's name only if the argument were left out.
            /// </summary>
            private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            #endregion

            #region Constructor and Initialization

            /// <summary>
            /// Wires everything up synchronously and starts the asynchronous initialization at the
            /// end. It must run on a thread with a DispatcherQueue, because both timers are created
            /// from DispatcherQueue.GetForCurrentThread().
            /// </summary>
            public ControllerMappingWindow(QuadeLia.Views.Tests.PBM.ControllerMapping.Models.SimulatorType simulatorType)
            {
                // The brushes are built before InitializeComponent so they exist before any event
                // raised during loading could reach the update code.
                activeBrush = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0));
                inactiveBrush = new SolidColorBrush(Color.FromArgb(51, 75, 241, 0));
                dltButtonPressedBrush = new SolidColorBrush(Color.FromArgb(180, 75, 241, 0));
                transparentBrush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
                darkBlueBrush = new SolidColorBrush(Color.FromArgb(255, 7, 2, 56));

                InitializeComponent();
                // Content exists only after InitializeComponent has built the XAML tree, so the
                // image-source pass must come after it and is skipped if the root is null.
                var rootContent = this.Content;
                if (rootContent != null)
                {
                    QuadeLia.Services.PbmEncryptedImageService.ApplyEncryptedSources(rootContent);
                }
                this.simulatorType = simulatorType;

                // Window sizing is delegated to a static helper. OnWindowClosed pairs it with
                // ControllerMappingWindowSizeHelper.Cleanup.
                QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerMappingWindowSizeHelper.ConfigureWindowSize(this);

                this.Activated += OnWindowActivated;
                this.Closed += OnWindowClosed;

                // Pairs with ControllerWindowManager.ClearWindow in OnWindowClosed.
                ControllerWindowManager.RegisterWindow(this);

                // Initialize collections
                this.controllerManager = ControllerManager.Instance;
                // Assigned through the property so OnProfilesCollectionChanged is attached. This
                // must come before UpdateCreateProfileButtonState below, which calls Profiles.Any.
                Profiles = new ObservableCollection<ControllerProfileViewModel>();
#pragma warning disable WME0000 // x:Bind shouldn't set properties or fields
                // The manager's own collection is bound rather than a copy, so controllers
                // appearing or disappearing show up in the bound UI without reassigning the
                // property.
                Controllers = controllerManager.Controllers;
                StandardProfiles = new ObservableCollection<DefaultProfile>(DefaultControllerMappings.AllProfiles);
                previewState = new SimulatorPreviewState();
                statusTracker = new DLTMappingStatusTracker();

                // Keep the profiles list's minimum height in step with its rendered row height
                if (ProfilesList != null)
                {
                    // Both Loaded and SizeChanged recompute the minimum height, because a profile
                    // card can be measured only once the list has been laid out.
                    ProfilesList.Loaded += (_, __) => EnsureProfilesMinHeight();
                    ProfilesList.SizeChanged += (_, __) => EnsureProfilesMinHeight();
                }
#pragma warning restore WME0000

                // Subscribe to controller manager profile save events
                controllerManagerPropertyChangedHandler = (s, e) =>
                {
                    // Shows "Saved" only when HasUnsavedChanges has just become false while a
                    // profile is active and being edited, that is, when a pending edit has been
                    // written out.
                    if (e.PropertyName == nameof(ControllerManager.HasUnsavedChanges) &&
                        controllerManager.IsEditingProfile &&
                        controllerManager.ActiveProfile != null &&
                        !controllerManager.HasUnsavedChanges)
                    {
                        ShowEnhancedNotification("Saved", $"Changes saved to '{controllerManager.ActiveProfile.Name}'", NotificationType.Success);
                    }
                    else if (e.PropertyName == nameof(ControllerManager.IsControllerConnected))
                    {
                        // Connection changes are queued onto this window's dispatcher queue before
                        // touching UI. The queued callback reads IsControllerConnected when it
                        // runs, not when the event fired.
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            if (controllerManager.IsControllerConnected)
                            {
                                OnControllerConnected();
                            }
                            else
                            {
                                OnControllerDisconnected();
                            }
                        });
                    }
                };
                controllerManager.PropertyChanged += controllerManagerPropertyChangedHandler;

                // Subscribe to ProfilesSaved event for immediate notification
                controllerManagerProfilesSavedHandler = (s, e) =>
                {
                    // Uses the dispatcher queue of whichever thread raised ProfilesSaved. If that
                    // thread has no queue, the null-conditional skips the notification.
                    DispatcherQueue.GetForCurrentThread()?.TryEnqueue(() =>
                    {
                        if (controllerManager.IsEditingProfile && controllerManager.ActiveProfile != null)
                        {
                            ShowEnhancedNotification("Saved", $"Changes saved to '{controllerManager.ActiveProfile.Name}'", NotificationType.Success);
                        }
                    });
                };
                controllerManager.ProfilesSaved += controllerManagerProfilesSavedHandler;

                // Set window title
                Title = simulatorType == QuadeLia.Views.Tests.PBM.ControllerMapping.Models.SimulatorType.DLT ? "DLT Controller Mapping" : "RC Controller Mapping";

                // Initialize timers
                var dispatcherQueue = DispatcherQueue.GetForCurrentThread();
                // The timers are created here but started only after initialization, so no tick
                // reads profiles or preview state before they are populated.
                updateTimer = dispatcherQueue.CreateTimer();
                // 20 ms gives 50 updates a second for the pointer, gauges and button highlights.
                updateTimer.Interval = TimeSpan.FromMilliseconds(20); // 50Hz update rate
                updateTimer.Tick += OnUpdateTimerTick;

                statusUpdateTimer = dispatcherQueue.CreateTimer();
                // A 100 ms interval for the heavier work: mapping status and per-profile flags,
                // including the DLT completeness check.
                statusUpdateTimer.Interval = TimeSpan.FromMilliseconds(100); // Reduced to 100ms for better responsiveness
                statusUpdateTimer.Tick += OnStatusUpdateTimerTick;

                // Initialize preview content
                SetupTextBoxFocusPrevention();
                // At this point Profiles is empty and the name box is empty, so the create button
                // starts disabled.
                UpdateCreateProfileButtonState();
                // The help sections are chosen once, from the fixed simulatorType.
                ConfigureHelpContent();

                // Start window initialization with proper loading sequence
                _ = InitializeAsync();
            }

            /// <summary>
            /// Started without await from the constructor. Every exception is caught here, so
            /// failures end in the error panel instead of going unobserved. On success the order is
            /// loading panel, initialization, then main content.
            /// </summary>
            private async Task InitializeAsync()
            {
                // The OperationCanceledException clause must stay ahead of the general one. The
                // ten-second WaitAsync timeout surfaces as a TaskCanceledException, which derives
                // from it and would otherwise get the generic message.
                try
                {
                    // Show loading state
                    ShowLoadingState();

                    // Perform controller initialization and window setup together
                    await PerformWindowInitializationAsync();

                    // Show main content after successful initialization
                    ShowMainContent();
                }
                catch (OperationCanceledException)
                {
                    // Timeout occurred
                    ShowErrorState("Initialization timed out. This may occur when gamepads are interfering with SDL3. " +
                                   "Try disconnecting controllers temporarily and reopening this window.");
                }
                catch (Exception ex)
                {
                    // General initialization error
                    ShowErrorState($"Initialization failed: {ex.Message}");
                }
            }

            /// <summary>
            /// One ten-second token covers both the manager's InitializeAsync and the profile load
            /// in PerformRestOfInitializationAsync. The two steps share that budget rather than
            /// each getting ten seconds.
            /// </summary>
            private async Task PerformWindowInitializationAsync()
            {
                // Set a reasonable timeout for the entire initialization process
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

                // Only initialize if not already done
                if (!controllerManager.IsInitialized)
                {
                    // WaitAsync only stops waiting when the token fires; the manager's own
                    // initialization keeps running. Initialization is skipped when the manager
                    // reports it is already initialized, as when a second window opens.
                    var initSuccess = await controllerManager.InitializeAsync().WaitAsync(cts.Token);
                    // A false result becomes an InvalidOperationException, which InitializeAsync
                    // reports through its general catch with this message.
                    if (!initSuccess)
                    {
                        throw new InvalidOperationException(
                            "Failed to initialize controller system. SDL3 may not be properly installed " +
                            "or gamepad drivers may be corrupted.");
                    }
                }

                // Continue with rest of initialization
                await PerformRestOfInitializationAsync(cts.Token);
            }

            /// <summary>
            /// Called with the shared ten-second token from first-time initialization, and with the
            /// default token from OnRetryInitializationClick. The retry path therefore has no
            /// timeout.
            /// </summary>
            private async Task PerformRestOfInitializationAsync(CancellationToken cancellationToken = default)
            {
                // Ensure polling is active
                controllerManager.EnsurePollingActive();

                // Load profiles in background
                await Task.Run(async () =>
                {
                    // Profiles are loaded on a thread-pool thread. The await then resumes on the
                    // UI thread's synchronization context, so the Profiles edits below run on the
                    // UI thread.
                    await controllerManager.LoadProfilesAsync();
                }, cancellationToken).WaitAsync(cancellationToken);

                // Update UI on UI thread
                Profiles.Clear();
                // Profiles.Clear first means a retry rebuilds the list instead of appending
                // duplicate rows. Each model profile gets a fresh view-model wrapper.
                foreach (var profile in controllerManager.Profiles)
                {
                    Profiles.Add(new ControllerProfileViewModel(profile));
                }

                // Check if we should auto-load a matching profile
                CheckForMatchingProfiles();

                // Rebind UI elements once collections are populated
                UpdateUIState();

                // Start timers for real-time updates
                updateTimer.Start();
                // Timers start only once profiles and selection are settled. Starting an already
                // running DispatcherQueueTimer on a retry simply restarts its interval.
                statusUpdateTimer.Start();

                // Initialize preview canvas
                InitializePreviewCanvas();

                // Update mapping status for DLT
                UpdateDLTMappingStatus();
            }

            /// <summary>
            /// Chooses the profile to show when the window opens. An existing active profile is
            /// reloaded. Otherwise exactly one GUID match is auto-loaded. Several matches are
            /// highlighted with a prompt. With controllers but no match, or with no controllers,
            /// nothing is loaded and previewState is reset.
            /// </summary>
            private void CheckForMatchingProfiles()
            {
                // First check if there's already an active profile
                if (controllerManager.ActiveProfile != null)
                {
                    // Matched by Id, because the view models are fresh wrappers and reference
                    // equality with ActiveProfile would never hold.
                    selectedProfile = Profiles.FirstOrDefault(p => p.Id == controllerManager.ActiveProfile.Id);
                    if (selectedProfile != null)
                    {
                        // Load the profile to ensure it's properly loaded
                        controllerManager.LoadProfile(selectedProfile.GetProfile());
                        controllerManager.IsEditingProfile = true;
                        // GetProfile is used for both calls so the manager and the preview work
                        // from the same model object that the view model wraps.
                        previewState.UpdateFromProfile(selectedProfile.GetProfile());
                        UpdateProfileStates();

                        ShowEnhancedNotification("Profile Status",
                            $"Profile '{selectedProfile.Name}' loaded",
                            NotificationType.Success);
                        // Returning here skips the GUID-based matching, so a profile that was
                        // already active always wins over auto-detection.
                        return;
                    }
                }

                // Get matching profiles for connected controllers
                var connectedGUIDs = controllerManager.GetConnectedControllerGUIDs();
                // The GUIDs of the currently connected controllers decide which saved profiles
                // count as matches.
                var matchingProfiles = controllerManager.GetMatchingProfiles(connectedGUIDs);

                // With exactly one match, for example one stick whose GUID appears in a single
                // profile, that profile is loaded without asking. If the match has no row in
                // Profiles, nothing is loaded and no banner appears.
                if (matchingProfiles.Count == 1)
                {
                    // Auto-load the single matching profile
                    var profileToLoad = matchingProfiles.First();
                    selectedProfile = Profiles.FirstOrDefault(p => p.Id == profileToLoad.Id);

                    if (selectedProfile != null)
                    {
                        controllerManager.LoadProfile(profileToLoad);
                        controllerManager.ActiveProfile = profileToLoad;
                        controllerManager.IsEditingProfile = true;
                        previewState.UpdateFromProfile(profileToLoad);
                        UpdateProfileStates();

                        ShowEnhancedNotification("Auto-Load Success",
                            $"Profile '{profileToLoad.Name}' automatically loaded",
                            NotificationType.Success);
                    }
                }
                else if (matchingProfiles.Count > 1)
                {
                    // Multiple matching profiles - show prompt
                    UpdateProfileStates(); // This will highlight compatible profiles
                    // For example, three matches produce "3 compatible profiles found"; the user
                    // then loads one with the row's load button.
                    ShowEnhancedNotification("Multiple Profiles",
                        $"{matchingProfiles.Count} compatible profiles found. Please select one to load.",
                        NotificationType.Info);
                }
                else if (Controllers.Count > 0)
                {
                    // Controller connected but no matching profiles
                    previewState.UpdateFromProfile(null);
                    // A null argument resets the preview's mapping display, because no profile is
                    // in force.
                    UpdateProfileStates();
                    ShowEnhancedNotification("No Matching Profiles",
                        "Create a new profile or load a standard profile to get started.",
                        NotificationType.Info);
                }
                else
                {
                    // No controllers connected
                    previewState.UpdateFromProfile(null);
                    UpdateProfileStates();
                }
            }

            #endregion

            #region UI State Management

            /// <summary>
            /// Recomputes the four panels from the current counts. Controllers.Count of 0 shows the
            /// empty controller panel, and Profiles.Count of 0 shows the empty profiles panel. It
            /// also refreshes the create button and the minimum list height, so callers only need
            /// this one method after any change to either collection.
            /// </summary>
            private void UpdateUIState()
            {
                // Update controller visibility
                if (Controllers.Count == 0)
                {
                    // No controllers - show the empty state
                    EmptyStatePanel.Visibility = Visibility.Visible;
                    ControllerScrollViewer.Visibility = Visibility.Collapsed;
                }
                else
                {
                    EmptyStatePanel.Visibility = Visibility.Collapsed;
                    ControllerScrollViewer.Visibility = Visibility.Visible;

                    // Ensure scroll is always at top
                    if (ControllerScrollViewer != null)
                    {
                        // Disable BringIntoView to prevent auto-scrolling when elements get focus
                        ControllerScrollViewer.BringIntoViewOnFocusChange = false;
                        // ChangeView with vertical offset 0 and disableAnimation true jumps
                        // straight to the top. BringIntoViewOnFocusChange is switched off first,
                        // so a later focus change does not scroll it away again.
                        ControllerScrollViewer.ChangeView(null, 0, null, true);
                    }
                }

                // Update profiles visibility
                if (Profiles.Count == 0)
                {
                    EmptyProfilesPanel.Visibility = Visibility.Visible;
                    ProfilesListHost.Visibility = Visibility.Collapsed;
                }
                else
                {
                    EmptyProfilesPanel.Visibility = Visibility.Collapsed;
                    ProfilesListHost.Visibility = Visibility.Visible;
                }

                // Update create profile button state
                UpdateCreateProfileButtonState();
                // Runs after the visibility changes, because a newly shown list may now have cards
                // that can be measured.
                EnsureProfilesMinHeight();
            }

            /// <summary>
            /// Deferring through the current thread's dispatcher queue lets the collection change
            /// finish, and the new item be realized, before the panels and row height are
            /// recomputed. Without a queue on the current thread it updates synchronously.
            /// </summary>
            private void OnProfilesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                var dispatcherQueue = DispatcherQueue.GetForCurrentThread();
                if (dispatcherQueue != null)
                {
                    dispatcherQueue.TryEnqueue(() =>
                    {
                        UpdateUIState();
                        EnsureProfilesMinHeight();
                    });
                }
                else
                {
                    UpdateUIState();
                    EnsureProfilesMinHeight();
                }
            }

            /// <summary>
            /// Runs on the UI thread through the PropertyChanged handler's enqueue. It refreshes
            /// panels, compatibility flags and mapping status before announcing the connection.
            /// </summary>
            private void OnControllerConnected()
            {
                UpdateUIState();
                UpdateProfileStates();
                UpdateDLTMappingStatus();
                ShowEnhancedNotification("Controller Connected", "Controller detected - mapping interface updated", NotificationType.Success);
            }

            /// <summary>
            /// Sets the profiles list's minimum height to two profile rows. The row height is
            /// measured once from a rendered profile card and cached.
            /// </summary>
            private void EnsureProfilesMinHeight()
            {
                // The whole computation is guarded. If measuring throws, the list still gets a
                // two-row minimum of 144 from the catch block.
                try
                {
                    double rowHeight = cachedProfileRowHeight;

                    if (rowHeight <= 0)
                    {
                        // Measure a rendered profile card when one is available
                        var firstProfileCard = FindDescendantByName<Border>(ProfilesList, "ProfileCard");
                        // Only a real card measurement is cached. The two estimates below are
                        // recomputed on each call until a card has been laid out with a non-zero
                        // height.
                        if (firstProfileCard != null && firstProfileCard.ActualHeight > 0)
                        {
                            rowHeight = firstProfileCard.ActualHeight + ProfileRowGap;
                            cachedProfileRowHeight = rowHeight;
                        }
                        else if (ProfilesList != null
                            && ProfilesList.Items != null
                            && ProfilesList.Items.Count > 0
                            && ProfilesList.ActualHeight > 0)
                        {
                            // Average item height plus the gap, with a floor of 60. For example, a
                            // 300-pixel list with 5 items gives 60 + 8 = 68, so the minimum
                            // becomes 136.
                            rowHeight = Math.Max(ProfilesList.ActualHeight / ProfilesList.Items.Count + ProfileRowGap, 60);
                        }
                        else
                        {
                            // Used when nothing has rendered yet. The result is a 144-pixel
                            // minimum, the same value the catch block falls back to.
                            rowHeight = 72; // A standard profile card plus row gap
                        }
                    }

                    // Height for exactly two profile cards
                    ProfilesMinHeight = 2 * rowHeight;
                }
                catch
                {
                    ProfilesMinHeight = 144; // Fallback height for two standard profile cards.
                }
            }

            /// <summary>
            /// Depth-first search for the first descendant FrameworkElement with the given x:Name.
            /// </summary>
            private static T? FindDescendantByName<T>(DependencyObject? root, string name) where T : FrameworkElement
            {
                // A recursive depth-first, pre-order walk that returns the first element of type T
                // whose Name matches. A null root, or a list whose items are not yet in the visual
                // tree, yields null.
                if (root == null) return null;

                int childCount = VisualTreeHelper.GetChildrenCount(root);
                for (int i = 0; i < childCount; i++)
                {
                    var child = VisualTreeHelper.GetChild(root, i);
                    if (child is T match && match.Name == name) return match;

                    var found = FindDescendantByName<T>(child, name);
                    if (found != null) return found;
                }

                return null;
            }

            /// <summary>
            /// Only IsEditingProfile is cleared, and only when a profile is selected. ActiveProfile
            /// is left as it is, so UpdateProfileStates can relink the selection when a compatible
            /// controller returns.
            /// </summary>
            private void OnControllerDisconnected()
            {
                UpdateUIState();
                UpdateProfileStates();
                UpdateDLTMappingStatus();
                if (selectedProfile != null)
                {
                    controllerManager.IsEditingProfile = false;
                }
                ShowEnhancedNotification("Controller Disconnected", "Controller removed - mapping interface updated", NotificationType.Info);
            }

            /// <summary>
            /// Reconciles selectedProfile with the manager, then rewrites four flags on every row.
            /// It runs after each profile action, on connect and disconnect, and every two seconds
            /// from the 20 ms tick.
            /// </summary>
            private void UpdateProfileStates()
            {
                var connectedGUIDs = controllerManager.GetConnectedControllerGUIDs();

                // Ensure our selected profile matches the controller manager's active profile
                if (controllerManager.ActiveProfile != null &&
                    (selectedProfile == null || selectedProfile.Id != controllerManager.ActiveProfile.Id))
                {
                    // The manager's active profile is authoritative. If it differs from the
                    // selection by Id, the selection moves to the matching row, or to null if no
                    // row has that Id.
                    selectedProfile = Profiles.FirstOrDefault(p => p.Id == controllerManager.ActiveProfile.Id);
                }
                // If we have a selected profile but no active profile, check if we should restore the link
                else if (selectedProfile != null && controllerManager.ActiveProfile == null)
                {
                    // A selection without an active profile, as after a disconnect, is relinked
                    // only when the connected controllers still match it. Otherwise the selection
                    // is dropped.
                    var profile = selectedProfile.GetProfile();
                    if (IsProfileCompatible(profile, connectedGUIDs))
                    {
                        controllerManager.ActiveProfile = profile;
                        controllerManager.LoadProfile(profile);
                        controllerManager.IsEditingProfile = true;
                        ShowEnhancedNotification("Profile Recovered",
                            $"Profile '{selectedProfile.Name}' was automatically restored",
                            NotificationType.Info);
                    }
                    else
                    {
                        selectedProfile = null; // Clear if no longer compatible
                    }
                }

                // Update compatibility and selection states for all profiles
                foreach (var profile in Profiles)
                {
                    var profileData = profile.GetProfile();
                    profile.IsCompatible = IsProfileCompatible(profileData, connectedGUIDs);
                    profile.IsSelected = selectedProfile?.Id == profileData.Id;
                    profile.IsActive = controllerManager.ActiveProfile?.Id == profileData.Id;
                    // A row is marked modified only while it is the active profile, editing is on,
                    // and the manager has unsaved changes. All three conditions are required.
                    profile.IsModified = controllerManager.IsEditingProfile &&
                                       controllerManager.ActiveProfile?.Id == profileData.Id &&
                                       controllerManager.HasUnsavedChanges;
                }
            }

            /// <summary>
            /// A null profile is treated as incompatible, so callers need not check for null.
            /// </summary>
            private bool IsProfileCompatible(ControllerProfile profile, List<string> connectedGUIDs)
            {
                return profile != null && profile.IsCompatibleWith(connectedGUIDs);
            }

            #endregion

            #region Preview Canvas Management

            /// <summary>
            /// Clearing first lets a retry rebuild the canvas without stacking duplicate elements.
            /// The canvas is fixed at 750 by 80.
            /// </summary>
            private void InitializePreviewCanvas()
            {
                PreviewCanvas.Children.Clear();

                // New compact canvas size
                PreviewCanvas.Width = 750;
                PreviewCanvas.Height = 80;

                InitializeCompactMappingDisplay();
            }

            /// <summary>
            /// Initialize the compact mapping status display for DLT Controller Profile
            /// </summary>
            private void InitializeCompactMappingDisplay()
            {
                // Adds the header and indicators to whatever is already on the canvas, so callers
                // that need a clean canvas must clear it first, as InitializePreviewCanvas does.
                CreateCompactMappingStatusDisplay();
            }

            /// <summary>
            /// Delegates to the same compact display and adds to the canvas without clearing it
            /// first.
            /// </summary>
            private void InitializeEnhancedPreview()
            {
                // Use compact display instead of large legend
                InitializeCompactMappingDisplay();
            }

            /// <summary>
            /// Also delegates to the compact display and does not clear the canvas.
            /// </summary>
            private void InitializePreviewContent()
            {
                // Create the compact mapping status display instead of the large preview
                InitializeCompactMappingDisplay();
            }
            private void CreateCompactMappingStatusDisplay()
            {
                // Ultra-compact header
                var headerText = new TextBlock
                {
                    Text = "Controller Mapping Status",
                    FontSize = 14,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0))
                };
                // Absolute canvas coordinates place the header at x 300, roughly over the middle
                // of the 200 to 500 indicator columns.
                Canvas.SetLeft(headerText, 300);
                Canvas.SetTop(headerText, 5);
                PreviewCanvas.Children.Add(headerText);

                // Ultra-compact single row of indicators
                CreateCompactStatusIndicators();

                //Clear previous user settings for VS_AI panel. Controller key config will be saved in the new profile
                var userSettings = new UserSettingsService();
                // This runs every time the canvas is built, including after a retry, so the stored
                // user settings are emptied each time the window initializes.
                userSettings.ClearAllSettings();
            }

            /// <summary>
            /// Create ultra-compact status indicators for DLT controls
            /// </summary>
            private void CreateCompactStatusIndicators()
            {
                // Single compact row - all controls in one line
                CreateCompactIndicator("Main X-Axis", "MainXAxisStatusCircle", 200, 30);
                // Indicators form three rows at y 30, 45 and 60, in columns at x 200, 350 and 500,
                // with the two buttons at 275 and 425. The circle names must stay identical to the
                // names UpdateStatusIndicator and ResetAllStatusIndicators look up.
                CreateCompactIndicator("Main Y-Axis", "MainYAxisStatusCircle", 350, 30);
                CreateCompactIndicator("Vertical Pointer", "ThrottleControlStatusCircle", 500, 30);

                // Second row (smaller)
                CreateCompactIndicator("PWR Control", "PWRControlStatusCircle", 200, 45);
                CreateCompactIndicator("Fuel Control", "FuelControlStatusCircle", 350, 45);
                CreateCompactIndicator("Clutch Reset", "ClutchResetStatusCircle", 500, 45);

                // Buttons row (even smaller)
                CreateCompactIndicator("DLT Left", "DLTLeftButtonStatusCircle", 275, 60);
                CreateCompactIndicator("DLT Right", "DLTRightButtonStatusCircle", 425, 60);
            }

            /// <summary>
            /// Create a compact single indicator with circle and label
            /// </summary>
            private void CreateCompactIndicator(string label, string circleName, int x, int y)
            {
                // Compact status circle
                var statusCircle = new Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Fill = new SolidColorBrush(Color.FromArgb(51, 75, 241, 0)),
                    Name = circleName
                };
                // The circle starts at the dim fill (alpha 51). UpdateStatusIndicator later
                // switches it between the shared active and inactive brushes by name.
                Canvas.SetLeft(statusCircle, x);
                Canvas.SetTop(statusCircle, y);
                PreviewCanvas.Children.Add(statusCircle);

                // Compact label
                var labelText = new TextBlock
                {
                    Text = label,
                    FontSize = 10,
                    FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                    Foreground = new SolidColorBrush(Color.FromArgb(204, 75, 241, 0))
                };
                // The label sits 12 pixels right of the 8-pixel circle, leaving a 4-pixel gap. It
                // is raised 2 pixels so 10-point text lines up with the dot.
                Canvas.SetLeft(labelText, x + 12);
                Canvas.SetTop(labelText, y - 2);
                PreviewCanvas.Children.Add(labelText);
            }

            /// <summary>
            /// Create compact DLT indicators - fit within the same canvas
            /// </summary>
            private void CreateCompactDLTIndicators()
            {
                // DLT LEFT in smaller form
                var dltLeftButton = new Border
                {
                    Width = 120,
                    Height = 35,
                    Background = new SolidColorBrush(Color.FromArgb(20, 75, 241, 0)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(127, 75, 241, 0)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(17)
                };
                // The 20-pixel indicator is offset 8 right and 7 down inside the 120 by 35 pill,
                // which roughly centres it vertically ((35 - 20) / 2 = 7.5). Its Name is the one
                // the canvas lookup in UpdatePreviewVisuals uses.
                Canvas.SetLeft(dltLeftButton, 200);
                Canvas.SetTop(dltLeftButton, 140);
                PreviewCanvas.Children.Add(dltLeftButton);

                var dltLeftIndicator = new Ellipse
                {
                    Width = 20,
                    Height = 20,
                    Fill = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
                    Stroke = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0)),
                    StrokeThickness = 2,
                    Name = "DLTLeftButtonIndicator"
                };
                Canvas.SetLeft(dltLeftIndicator, 208);
                Canvas.SetTop(dltLeftIndicator, 147);
                PreviewCanvas.Children.Add(dltLeftIndicator);

                var dltLeftText = new TextBlock
                {
                    Text = "DLT LEFT",
                    FontSize = 10,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0))
                };
                Canvas.SetLeft(dltLeftText, 235);
                Canvas.SetTop(dltLeftText, 152);
                PreviewCanvas.Children.Add(dltLeftText);

                // DLT RIGHT in smaller form
                var dltRightButton = new Border
                {
                    Width = 120,
                    Height = 35,
                    Background = new SolidColorBrush(Color.FromArgb(20, 75, 241, 0)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(127, 75, 241, 0)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(17)
                };
                Canvas.SetLeft(dltRightButton, 430);
                Canvas.SetTop(dltRightButton, 140);
                PreviewCanvas.Children.Add(dltRightButton);

                var dltRightIndicator = new Ellipse
                {
                    Width = 20,
                    Height = 20,
                    Fill = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
                    Stroke = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0)),
                    StrokeThickness = 2,
                    Name = "DLTRightButtonIndicator"
                };
                Canvas.SetLeft(dltRightIndicator, 438);
                Canvas.SetTop(dltRightIndicator, 147);
                PreviewCanvas.Children.Add(dltRightIndicator);

                var dltRightText = new TextBlock
                {
                    Text = "DLT RIGHT",
                    FontSize = 10,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0))
                };
                Canvas.SetLeft(dltRightText, 462);
                Canvas.SetTop(dltRightText, 152);
                PreviewCanvas.Children.Add(dltRightText);
            }

            /// <summary>
            /// Create throttle control area on the left side
            /// </summary>
            private void CreateThrottleControlArea()
            {
                // Vertical throttle track
                var throttleTrack = new Border
                {
                    Width = 60,
                    Height = 250,
                    Background = new SolidColorBrush(Color.FromArgb(26, 75, 241, 0)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4)
                };
                // Track at (70, 45), 60 wide and 250 tall. The offsets of the indicator and its
                // dots below are worked out from these numbers.
                Canvas.SetLeft(throttleTrack, 70);
                Canvas.SetTop(throttleTrack, 45);
                PreviewCanvas.Children.Add(throttleTrack);

                // Throttle indicator bar
                var throttleIndicator = new Rectangle
                {
                    Width = 40,
                    Height = 8,
                    Fill = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0)),
                    RadiusX = 4,
                    RadiusY = 4,
                    Name = "ThrottleIndicatorCompact"
                };
                // x 80 centres the 40-wide bar on the 60-wide track (70 + 10). y 166 is the
                // track's vertical middle, 45 + 125, less half the bar's 8-pixel height.
                Canvas.SetLeft(throttleIndicator, 80);
                Canvas.SetTop(throttleIndicator, 166); // Center position
                PreviewCanvas.Children.Add(throttleIndicator);

                // Throttle label
                var throttleLabel = new TextBlock
                {
                    Text = "Vertical Pointer",
                    FontSize = 9,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0))
                };
                Canvas.SetLeft(throttleLabel, 75);
                Canvas.SetTop(throttleLabel, 50);
                PreviewCanvas.Children.Add(throttleLabel);

                // Status indicator for throttle axis mapping
                var throttleStatusIndicator = new Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Fill = new SolidColorBrush(Color.FromArgb(255, 255, 68, 68)), // Red for unmapped
                    Name = "ThrottleStatusIndicator"
                };
                // x 96 centres the 8-pixel dot on the track (70 + 30 - 4). y 275 is 20 pixels
                // above the track's bottom edge at 295.
                Canvas.SetLeft(throttleStatusIndicator, 96);
                Canvas.SetTop(throttleStatusIndicator, 275); // Below the throttle track
                PreviewCanvas.Children.Add(throttleStatusIndicator);
            }

            /// <summary>
            /// Create 2D targeting area in the center
            /// </summary>
            private void CreateMainTargetingArea()
            {
                // Main targeting border (350x200)
                var targetingArea = new Border
                {
                    Width = 350,
                    Height = 200,
                    Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4)
                };
                // Area spans x 200 to 550 and y 70 to 270. The crosshair lines below sit on its
                // midlines, y 170 and x 375.
                Canvas.SetLeft(targetingArea, 200);
                Canvas.SetTop(targetingArea, 70);
                PreviewCanvas.Children.Add(targetingArea);

                // Crosshair lines
                var horizontalLine = new Line
                {
                    X1 = 200, Y1 = 170, X2 = 550, Y2 = 170,
                    Stroke = new SolidColorBrush(Color.FromArgb(127, 75, 241, 0)),
                    StrokeThickness = 1
                };
                PreviewCanvas.Children.Add(horizontalLine);

                var crosshairVerticalLine = new Line
                {
                    X1 = 375, Y1 = 70, X2 = 375, Y2 = 270,
                    Stroke = new SolidColorBrush(Color.FromArgb(127, 75, 241, 0)),
                    StrokeThickness = 1
                };
                PreviewCanvas.Children.Add(crosshairVerticalLine);
                
                // Main pointer (center)
                var mainPointer = new Ellipse
                {
                    Width = 16,
                    Height = 16,
                    Fill = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0)),
                    Stroke = new SolidColorBrush(Color.FromArgb(255, 26, 26, 26)),
                    StrokeThickness = 2,
                    Name = "MainPointer"
                };
                // The 16-pixel pointer is placed at the crosshair centre less half its size (375 -
                // 8, 170 - 8). The 6-pixel centre dot below is likewise offset by 3.
                Canvas.SetLeft(mainPointer, 367);
                Canvas.SetTop(mainPointer, 162);
                PreviewCanvas.Children.Add(mainPointer);

                var pointerCenter = new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = new SolidColorBrush(Color.FromArgb(255, 26, 26, 26)),
                    Name = "MainPointerCenter"
                };
                Canvas.SetLeft(pointerCenter, 372);
                Canvas.SetTop(pointerCenter, 167);
                PreviewCanvas.Children.Add(pointerCenter);
            }

            /// <summary>
            /// Create compact control gauges on the right side
            /// </summary>
            private void CreateRightControlGauges()
            {
                // Helper function to create compact right control
                void CreateControlGauge(string label, string statusIndicatorName, int yPos)
                {
                    // Compact clickable control
                    var controlBorder = new Border
                    {
                        Width = 100,
                        Height = 35,
                        Background = new SolidColorBrush(Color.FromArgb(26, 75, 241, 0)),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0)),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(3)
                    };
                    // Each gauge is a 100 by 35 box at x 570. Its label and status dot are placed
                    // 13 pixels below the box's top yPos.
                    Canvas.SetLeft(controlBorder, 570);
                    Canvas.SetTop(controlBorder, yPos);
                    PreviewCanvas.Children.Add(controlBorder);

                    // Compact label
                    var labelText = new TextBlock
                    {
                        Text = label,
                        FontSize = 9,
                        FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0))
                    };
                    Canvas.SetLeft(labelText, 576);
                    Canvas.SetTop(labelText, yPos + 13);
                    PreviewCanvas.Children.Add(labelText);

                    // Status indicator for mapping active
                    var statusIndicator = new Ellipse
                    {
                        Width = 8,
                        Height = 8,
                        Fill = new SolidColorBrush(Color.FromArgb(255, 255, 68, 68)), // Red for unmapped
                        Name = statusIndicatorName
                    };
                    Canvas.SetLeft(statusIndicator, 656);
                    Canvas.SetTop(statusIndicator, yPos + 13);
                    PreviewCanvas.Children.Add(statusIndicator);
                }

                // Compact layout for controls in right margin
                int startY = 50;
                // With startY 50 and spacing 45, the six gauges land at y 50, 95, 140, 185, 230
                // and 275.
                int spacing = 45;

                CreateControlGauge("Main Pointer Y", "MainYAxisStatusIndicator", startY);
                CreateControlGauge("Main Pointer X", "MainXAxisStatusIndicator", startY + spacing);
                CreateControlGauge("Vertical Pointer", "ThrottleControlStatusIndicator", startY + spacing * 2);
                CreateControlGauge("Power Control", "PWRControlStatusIndicator", startY + spacing * 3);
                CreateControlGauge("Fuel Control", "FuelControlStatusIndicator", startY + spacing * 4);
                CreateControlGauge("Clutch Reset", "ClutchResetStatusIndicator", startY + spacing * 5);
            }

            /// <summary>
            /// Create DLT button indicators at the bottom
            /// </summary>
            private void CreateDLTButtonIndicators()
            {
                // DLT LEFT
                var dltLeftCircle = new Border
                {
                    Width = 60,
                    Height = 40,
                    Background = new SolidColorBrush(Color.FromArgb(26, 75, 241, 0)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(20)
                };
                // Each button is 60 by 40 with corner radius 20. The 24-pixel indicator is offset
                // 18 right ((60 - 24) / 2) and 8 down inside it.
                Canvas.SetLeft(dltLeftCircle, 250);
                Canvas.SetTop(dltLeftCircle, 300);
                PreviewCanvas.Children.Add(dltLeftCircle);

                var dltLeftIndicator = new Ellipse
                {
                    Width = 24,
                    Height = 24,
                    Fill = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
                    Stroke = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0)),
                    StrokeThickness = 2,
                    Name = "DLTLeftButtonIndicator"
                };
                Canvas.SetLeft(dltLeftIndicator, 268);
                Canvas.SetTop(dltLeftIndicator, 308);
                PreviewCanvas.Children.Add(dltLeftIndicator);

                var dltLeftText = new TextBlock
                {
                    Text = "DLT\nLEFT",
                    FontSize = 7,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0)),
                    TextAlignment = TextAlignment.Center
                };
                Canvas.SetLeft(dltLeftText, 273);
                Canvas.SetTop(dltLeftText, 314);
                PreviewCanvas.Children.Add(dltLeftText);

                // DLT RIGHT
                var dltRightCircle = new Border
                {
                    Width = 60,
                    Height = 40,
                    Background = new SolidColorBrush(Color.FromArgb(26, 75, 241, 0)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(20)
                };
                Canvas.SetLeft(dltRightCircle, 400);
                Canvas.SetTop(dltRightCircle, 300);
                PreviewCanvas.Children.Add(dltRightCircle);

                var dltRightIndicator = new Ellipse
                {
                    Width = 24,
                    Height = 24,
                    Fill = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
                    Stroke = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0)),
                    StrokeThickness = 2,
                    Name = "DLTRightButtonIndicator"
                };
                Canvas.SetLeft(dltRightIndicator, 418);
                Canvas.SetTop(dltRightIndicator, 308);
                PreviewCanvas.Children.Add(dltRightIndicator);

                var dltRightText = new TextBlock
                {
                    Text = "DLT\nRIGHT",
                    FontSize = 7,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0)),
                    TextAlignment = TextAlignment.Center
                };
                Canvas.SetLeft(dltRightText, 420);
                Canvas.SetTop(dltRightText, 314);
                PreviewCanvas.Children.Add(dltRightText);
            }

            /// <summary>
            /// Create mapping status legend with status indicators (legacy - kept for backwards compatibility)
            /// </summary>
            private void CreateMappingStatusLegend()
            {
                // Legend container
                var legendBorder = new Border
                {
                    Width = 580,
                    Height = 160,
                    Background = new SolidColorBrush(Color.FromArgb(15, 75, 241, 0)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0)),
                    BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(8)
                };
                // A 580 by 160 box at (85, 15). The title's left edge at x 285 is fixed in canvas
                // coordinates, because canvas children ignore HorizontalAlignment.
                Canvas.SetLeft(legendBorder, 85);
                Canvas.SetTop(legendBorder, 15);
                PreviewCanvas.Children.Add(legendBorder);

                // Legend title
                var titleText = new TextBlock
                {
                    Text = "Controller Mapping Status",
                    FontSize = 16,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };
                Canvas.SetLeft(titleText, 285);
                Canvas.SetTop(titleText, 30);
                PreviewCanvas.Children.Add(titleText);

                // Create status indicators in two rows
                CreateMappingStatusIndicators();
            }

            /// <summary>
            /// Create mapping status indicators for DLT controls
            /// </summary>
            private void CreateMappingStatusIndicators()
            {
                // First row of status indicators
                int startY = 60;

                // Main X-Axis status indicator
                CreateStatusIndicator("Main X-Axis", "MainXAxisStatusCircle", 140, startY);

                // Main Y-Axis status indicator
                CreateStatusIndicator("Main Y-Axis", "MainYAxisStatusCircle", 280, startY);

                // Throttle Control status indicator
                CreateStatusIndicator("Throttle Control", "ThrottleControlStatusCircle", 420, startY);

                // Second row of status indicators
                int secondRowY = 95;

                // Fuel Control status indicator
                CreateStatusIndicator("Fuel Control", "FuelControlStatusCircle", 140, secondRowY);

                // PWR Control status indicator
                CreateStatusIndicator("PWR Control", "PWRControlStatusCircle", 280, secondRowY);

                // Clutch Reset Button status indicator
                CreateStatusIndicator("Clutch Reset Button", "ClutchResetStatusCircle", 420, secondRowY);

                // Third row for DLT Left and Right buttons
                int thirdRowY = 130;

                // DLT Left Button status indicator
                CreateStatusIndicator("DLT Left Button", "DLTLeftButtonStatusCircle", 210, thirdRowY);

                // DLT Right Button status indicator
                CreateStatusIndicator("DLT Right Button", "DLTRightButtonStatusCircle", 350, thirdRowY);
            }

            /// <summary>
            /// Create a status indicator with green circle and label
            /// </summary>
            private void CreateStatusIndicator(string label, string circleName, int x, int y)
            {
                // Status circle
                var statusCircle = new Ellipse
                {
                    Width = 10,
                    Height = 10,
                    Fill = new SolidColorBrush(Color.FromArgb(51, 75, 241, 0)), // Dim by default
                    Name = circleName
                };
                // This larger variant uses a 10-pixel circle and a label 18 pixels to its right.
                // It reuses the same circle names as the compact indicators, so the same
                // name-based updates apply to either layout.
                Canvas.SetLeft(statusCircle, x);
                Canvas.SetTop(statusCircle, y);
                PreviewCanvas.Children.Add(statusCircle);

                // Label next to circle
                var labelText = new TextBlock
                {
                    Text = label,
                    FontSize = 11,
                    FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0))
                };
                Canvas.SetLeft(labelText, x + 18);
                Canvas.SetTop(labelText, y - 2);
                PreviewCanvas.Children.Add(labelText);
            }

            #endregion

            #region Event Handlers

            /// <summary>
            /// Input is copied into previewState before the visuals are drawn from it, so each
            /// frame shows the same tick's values.
            /// </summary>
            private void OnUpdateTimerTick(DispatcherQueueTimer sender, object args)
            {
                // Update preview state from controller input
                previewState.UpdateFromController(controllerManager);

                // Update preview canvas visuals
                UpdatePreviewVisuals();

                // Only update profile states every 2 seconds (not on every timer tick)
                if (DateTime.Now.Subtract(lastProfileUpdateTime).TotalSeconds >= 2.0)
                {
                    // Update profile selection states (which ones are compatible with connected controllers)
                    UpdateProfileStates();

                    // The timestamp is taken after the refresh, so the next refresh comes two
                    // seconds after this one finished.
                    lastProfileUpdateTime = DateTime.Now;
                }
            }

            /// <summary>
            /// Any exception is written to the debug output and swallowed, so one failed refresh
            /// does not stop the timer's later ticks.
            /// </summary>
            private void OnStatusUpdateTimerTick(DispatcherQueueTimer sender, object args)
            {
                // Update DLT mapping status indicators
                try
                {
                    UpdateDLTMappingStatus();

                    // Update profile validation states with mapping completeness check
                    UpdateProfileStatesEnhanced();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Status update error: {ex.Message}");
                }
            }

            /// <summary>
            /// Runs every 20 ms. Each preview element is looked up by name, and missing elements
            /// are skipped one by one, so the same code serves whichever layout is present. A
            /// single try/catch guards the whole pass, so an exception skips the rest of that frame
            /// only.
            /// </summary>
            private void UpdatePreviewVisuals()
            {
                try
                {
                    // Direct transform updates for smooth movement
                    if (Content is FrameworkElement rootElement)
                    {
                        // Update vertical pointer bar
                        var throttleIndicator = rootElement.FindName("ThrottleIndicator") as Rectangle;
                        // The bar's border colour shows whether the vertical axis is mapped. Its Y
                        // translation shows the current value.
                        if (throttleIndicator != null)
                        {
                            // Update color
                            throttleIndicator.Stroke = previewState.IsVerticalAxisMapped ? activeBrush : inactiveBrush;

                            var throttleTrack = throttleIndicator.Parent as FrameworkElement;
                            if (throttleTrack != null)
                            {
                                double trackHeight = throttleTrack.ActualHeight;
                                double indicatorHeight = throttleIndicator.ActualHeight;

                                // Zero sizes mean layout has not happened yet. The frame is
                                // skipped rather than placing the bar at a meaningless offset.
                                if (trackHeight > 0 && indicatorHeight > 0)
                                {
                                    double halfHeight = indicatorHeight / 2.0;
                                    double trackCenter = trackHeight / 2.0;
                                    double trackBottom = trackHeight - indicatorHeight / 2.0;
                                    double throttlePath = Math.Max(0, Math.Min(100, previewState.VerticalPointer)) / 100.0;
                                    // The translation is relative to the track's centre. For a
                                    // 200-pixel track and an 8-pixel bar, a value of 0 gives 4 -
                                    // 100 = -96 (top), 50 gives 4 + 96 - 100 = 0 (middle) and 100
                                    // gives 96 (bottom). Values are clamped to 0 to 100 first.
                                    double newTranslateY = halfHeight + (trackBottom - halfHeight) * throttlePath - trackCenter;

                                    // Set translation directly for immediate response
                                    var throttleTransform = throttleIndicator.RenderTransform as TranslateTransform;
                                    // The transform is created once and then mutated, so later
                                    // ticks change only its numbers instead of replacing the
                                    // RenderTransform.
                                    if (throttleTransform == null)
                                    {
                                        throttleTransform = new TranslateTransform();
                                        throttleIndicator.RenderTransform = throttleTransform;
                                    }
                                    throttleTransform.Y = newTranslateY;
                                }
                            }
                        }
                        
                        // Update main targeting pointer
                        var mainPointerIndicator = rootElement.FindName("MainPointerIndicator") as FrameworkElement;
                        var mainPointerEllipse = rootElement.FindName("MainPointerEllipse") as Shape;
                        var mainPointerLineTop = rootElement.FindName("MainPointerLineTop") as Shape;
                        var mainPointerLineRight = rootElement.FindName("MainPointerLineRight") as Shape;
                        var mainPointerLineBottom = rootElement.FindName("MainPointerLineBottom") as Shape;
                        var mainPointerLineLeft = rootElement.FindName("MainPointerLineLeft") as Shape;
                        var mainPointerDivider = rootElement.FindName("MainPointerDivider") as FrameworkElement;

                        // Both the pointer and the divider are required, because the divider's
                        // margin sets the pointer's left travel limit.
                        if (mainPointerIndicator != null && mainPointerDivider != null)
                        {
                            // Update color based on mapping status
                            var pointerBrush = (previewState.IsMainXAxisMapped || previewState.IsMainYAxisMapped) ? activeBrush : inactiveBrush;
                            // The pointer counts as active if either main axis is mapped; it dims
                            // only when neither is.
                            if (mainPointerEllipse != null)
                            {
                                mainPointerEllipse.Stroke = pointerBrush;
                            }

                            if (mainPointerLineTop != null)
                            {
                                mainPointerLineTop.Fill = pointerBrush;
                            }

                            if (mainPointerLineRight != null)
                            {
                                mainPointerLineRight.Fill = pointerBrush;
                            }

                            if (mainPointerLineBottom != null)
                            {
                                mainPointerLineBottom.Fill = pointerBrush;
                            }

                            if (mainPointerLineLeft != null)
                            {
                                mainPointerLineLeft.Fill = pointerBrush;
                            }

                            var targetingArea = mainPointerIndicator.Parent as FrameworkElement;
                            if (targetingArea != null)
                            {
                                double areaWidth = targetingArea.ActualWidth;
                                double areaHeight = targetingArea.ActualHeight;
                                double pointerWidth = mainPointerIndicator.ActualWidth;
                                double pointerHeight = mainPointerIndicator.ActualHeight;

                                if (areaWidth > 0 && areaHeight > 0 && pointerWidth > 0 && pointerHeight > 0)
                                {
                                    double dividerLeft = 100;
                                    // 100 is the fallback left limit. A positive divider margin
                                    // replaces it.
                                    if (mainPointerDivider.Margin.Left > 0)
                                    {
                                        dividerLeft = mainPointerDivider.Margin.Left;
                                    }

                                    // The pointer centre is kept between these bounds. For a 400
                                    // by 200 area with a 20 by 20 pointer and divider 100, x runs
                                    // from 110 to 360 and y from 20 to 170.
                                    double pointerMinX = dividerLeft + (pointerWidth / 2.0);
                                    double pointerMaxX = areaWidth - (pointerWidth * 2.0);
                                    double pointerMinY = pointerHeight / 2.0 + 10;
                                    double pointerMaxY = areaHeight - (pointerHeight / 2.0) - 10;

                                    double pointerPathX = Math.Max(0, Math.Min(100, previewState.MainPointerX)) / 100.0;
                                    double pointerPathY = Math.Max(0, Math.Min(100, previewState.MainPointerY)) / 100.0;

                                    // Continuing that example, X = 50 and Y = 50 give a centre of
                                    // (235, 95). The translation below is then (35, -5), measured
                                    // from the area's centre.
                                    double targetCenterX = pointerMinX + ((pointerMaxX - pointerMinX) * pointerPathX);
                                    double targetCenterY = pointerMinY + ((pointerMaxY - pointerMinY) * pointerPathY);

                                    double newTranslateX = targetCenterX - (areaWidth / 2.0);
                                    double newTranslateY = targetCenterY - (areaHeight / 2.0);

                                    // Set translation directly for immediate response
                                    var pointerTransform = mainPointerIndicator.RenderTransform as TranslateTransform;
                                    if (pointerTransform == null)
                                    {
                                        pointerTransform = new TranslateTransform();
                                        mainPointerIndicator.RenderTransform = pointerTransform;
                                    }
                                    pointerTransform.X = newTranslateX;
                                    pointerTransform.Y = newTranslateY;
                                }
                            }
                        }

                        // DLT Left Button indicator (if available in runtime)
                        var dltLeftCircle = rootElement.FindName("DLTLeftCircle") as Ellipse;
                        // The DLT left and right and clutch-reset pairs share one rule. A mapped
                        // control is shown at full opacity, otherwise at 0.4. While held, the
                        // circle fills with the active brush and the text switches to the dark
                        // colour so it stays readable on the fill.
                        if (dltLeftCircle != null)
                        {
                            var dltLeftText = rootElement.FindName("DLTLeftText") as TextBlock;
                            if (dltLeftText != null)
                            {
                                // Opacity reflects whether the control is mapped at all, while
                                // Fill reflects whether it is pressed, so an unmapped control can
                                // still be seen flashing dimly.
                                var opacity = previewState.IsDLTLeftButtonMapped ? 1.0 : 0.4;
                                dltLeftCircle.Opacity = opacity;
                                dltLeftText.Opacity = opacity;

                                if (previewState.IsDLTLeftPressed)
                                {
                                    dltLeftCircle.Fill = activeBrush;
                                    dltLeftText.Foreground = darkBlueBrush;
                                }
                                else
                                {
                                    dltLeftCircle.Fill = transparentBrush;
                                    dltLeftText.Foreground = activeBrush;
                                }
                            }
                        }

                        // DLT Right Button indicator (if available in runtime)
                        var dltRightCircle = rootElement.FindName("DLTRightCircle") as Ellipse;
                        if (dltRightCircle != null)
                        {
                            var dltRightText = rootElement.FindName("DLTRightText") as TextBlock;
                            if (dltRightText != null)
                            {
                                var opacity = previewState.IsDLTRightButtonMapped ? 1.0 : 0.4;
                                dltRightCircle.Opacity = opacity;
                                dltRightText.Opacity = opacity;

                                if (previewState.IsDLTRightPressed)
                                {
                                    dltRightCircle.Fill = activeBrush;
                                    dltRightText.Foreground = darkBlueBrush;
                                }
                                else
                                {
                                    dltRightCircle.Fill = transparentBrush;
                                    dltRightText.Foreground = activeBrush;
                                }
                            }
                        }

                        // Clutch Reset Button indicator (if available in runtime)
                        var clutchResetCircle = rootElement.FindName("ClutchResetCircle") as Ellipse;
                        if (clutchResetCircle != null)
                        {
                            var clutchResetText = rootElement.FindName("ClutchResetText") as TextBlock;
                            if (clutchResetText != null)
                            {
                                var opacity = previewState.IsClutchResetMapped ? 1.0 : 0.4;
                                clutchResetCircle.Opacity = opacity;
                                clutchResetText.Opacity = opacity;

                                if (previewState.IsClutchResetPressed)
                                {
                                    clutchResetCircle.Fill = activeBrush;
                                    clutchResetText.Foreground = darkBlueBrush;
                                }
                                else
                                {
                                    clutchResetCircle.Fill = transparentBrush;
                                    clutchResetText.Foreground = activeBrush;
                                }
                            }
                        }

                        // Fuel Control gauge
                        var fuelGaugeNeedle = rootElement.FindName("FuelGaugeNeedle") as Rectangle;
                        if (fuelGaugeNeedle != null)
                        {
                            // One brush colours every part of the gauge, so mapped and unmapped
                            // gauges differ as a whole.
                            var fuelGaugeBrush = previewState.IsFuelControlMapped ? activeBrush : inactiveBrush;

                            fuelGaugeNeedle.Fill = fuelGaugeBrush;

                            var fuelGaugeCircle = rootElement.FindName("FuelGaugeCircle") as Ellipse;
                            if (fuelGaugeCircle != null)
                            {
                                fuelGaugeCircle.Stroke = fuelGaugeBrush;
                            }

                            var fuelMinLabel = rootElement.FindName("FuelGaugeLeftLimit") as Rectangle;
                            if (fuelMinLabel != null) fuelMinLabel.Fill = fuelGaugeBrush;

                            var fuelMaxLabel = rootElement.FindName("FuelGaugeRightLimit") as Rectangle;
                            if (fuelMaxLabel != null) fuelMaxLabel.Fill = fuelGaugeBrush;

                            var fuelGaugeText = rootElement.FindName("FuelGaugeText") as TextBlock;
                            if (fuelGaugeText != null)
                            {
                                fuelGaugeText.Foreground = fuelGaugeBrush;
                            }

                            // previewState gives the angle in radians, and RotateTransform expects
                            // degrees. For example, π/2 becomes 90.
                            double fuelGaugeDegrees = previewState.FuelGaugeAngle * (180 / Math.PI);
                            var fuelNeedleRotation = fuelGaugeNeedle.RenderTransform as RotateTransform;
                            if (fuelNeedleRotation == null)
                            {
                                // The rotation pivot (1.5, 27.5) is in the needle's local
                                // coordinates. It is set only when the transform is first created,
                                // and later ticks change Angle alone.
                                fuelNeedleRotation = new RotateTransform { CenterX = 1.5, CenterY = 27.5 };
                                fuelGaugeNeedle.RenderTransform = fuelNeedleRotation;
                            }
                            fuelNeedleRotation.Angle = fuelGaugeDegrees;
                        }

                        // PWR/Throttle gauge  
                        var pwrGaugeNeedle = rootElement.FindName("PowerGaugeNeedle") as Rectangle;
                        if (pwrGaugeNeedle != null)
                        {
                            var pwrGaugeBrush = previewState.IsPWRControlMapped ? activeBrush : inactiveBrush;

                            pwrGaugeNeedle.Fill = pwrGaugeBrush;

                            var pwrGaugeCircle = rootElement.FindName("PowerGaugeCircle") as Ellipse;
                            if (pwrGaugeCircle != null)
                            {
                                pwrGaugeCircle.Stroke = pwrGaugeBrush;
                            }

                            var pwrMinLabel = rootElement.FindName("PowerGaugeLeftLimit") as Rectangle;
                            if (pwrMinLabel != null) pwrMinLabel.Fill = pwrGaugeBrush;

                            var pwrMaxLabel = rootElement.FindName("PowerGaugeRightLimit") as Rectangle;
                            if (pwrMaxLabel != null) pwrMaxLabel.Fill = pwrGaugeBrush;

                            var pwrGaugeText = rootElement.FindName("PowerGaugeText") as TextBlock;
                            if (pwrGaugeText != null)
                            {
                                pwrGaugeText.Foreground = pwrGaugeBrush;
                            }

                            // Same radians-to-degrees conversion and pivot as the fuel needle.
                            double pwrGaugeDegrees = previewState.PowerGaugeAngle * (180 / Math.PI);
                            var pwrNeedleRotation = pwrGaugeNeedle.RenderTransform as RotateTransform;
                            if (pwrNeedleRotation == null)
                            {
                                pwrNeedleRotation = new RotateTransform { CenterX = 1.5, CenterY = 27.5 };
                                pwrGaugeNeedle.RenderTransform = pwrNeedleRotation;
                            }
                            pwrNeedleRotation.Angle = pwrGaugeDegrees;
                        }
                    }

                    // Update DLT button indicators directly from Canvas (fallback approach)
                    var dltLeftButtonIndicator = PreviewCanvas.FindName("DLTLeftButtonIndicator") as Ellipse;
                    // These lookups target the canvas-built indicator names. A pressed button gets
                    // the 70% fill and a 3-pixel stroke, and a released one returns to transparent
                    // with 2 pixels.
                    if (dltLeftButtonIndicator != null)
                    {
                        dltLeftButtonIndicator.Fill = previewState.IsDLTLeftPressed ? dltButtonPressedBrush : transparentBrush;
                        dltLeftButtonIndicator.StrokeThickness = previewState.IsDLTLeftPressed ? 3 : 2;
                    }

                    var dltRightButtonIndicator = PreviewCanvas.FindName("DLTRightButtonIndicator") as Ellipse;
                    if (dltRightButtonIndicator != null)
                    {
                        dltRightButtonIndicator.Fill = previewState.IsDLTRightPressed ? dltButtonPressedBrush : transparentBrush;
                        dltRightButtonIndicator.StrokeThickness = previewState.IsDLTRightPressed ? 3 : 2;
                    }

                    // Update compact mapping status circles (less frequently)
                    if (DateTime.Now.Subtract(lastStatusIndicatorUpdate).TotalMilliseconds >= 500)
                    {
                        // Throttled to every 500 ms. The mapped flags it reads change only on the
                        // 100 ms status tick, so repainting them at 50 Hz would add nothing.
                        UpdateCompactStatusIndicators();
                        lastStatusIndicatorUpdate = DateTime.Now;
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Visual update error: {ex.Message}");
                }
            }

            /// <summary>
            /// Update control mapping status indicators
            /// </summary>
            private void UpdateControlMappingStatusIndicators()
            {
                // Helper function to update status indicator
                void UpdateStatusIndicator(string indicatorName, bool isMapped)
                {
                    // This local function hides the member UpdateStatusIndicator inside this
                    // method. It allocates a new brush per call instead of using the shared
                    // activeBrush and inactiveBrush.
                    var statusCircle = PreviewCanvas.FindName(indicatorName) as Ellipse;
                    if (statusCircle != null)
                    {
                        // Green = mapped, Dim green = not mapped
                        statusCircle.Fill = new SolidColorBrush(isMapped ?
                            Color.FromArgb(255, 75, 241, 0) :  // Green
                            Color.FromArgb(51, 75, 241, 0));   // Dim green
                    }
                }

                // Get current profile and check for control mappings
                if (controllerManager?.ActiveProfile == null)
                {
                    // Reset all status indicators to default (dim)
                    ResetAllStatusIndicators();
                    // With no active profile every circle is dimmed, and no profile lookups are
                    // made.
                    return;
                }

                var profile = controllerManager.ActiveProfile;

                // Check each control mapping for DLT profile
                var mainXAxisMapped = CheckControlMapping(profile, ControllerAction.MainPointerX);
                // Each flag is derived from the active profile's saved mappings, not from
                // previewState. A control counts as mapped if any controller in the profile maps
                // it.
                var mainYAxisMapped = CheckControlMapping(profile, ControllerAction.MainPointerY);
                var throttleMapped = CheckControlMapping(profile, ControllerAction.VerticalPointer);
                var fuelMapped = CheckControlMapping(profile, ControllerAction.FuelControl);
                var pwrMapped = CheckControlMapping(profile, ControllerAction.PowerControl);
                var clutchResetMapped = CheckControlMapping(profile, ControllerAction.ClutchResetButton);
                var dltLeftMapped = CheckControlMapping(profile, ControllerAction.DLTLeftButton);
                var dltRightMapped = CheckControlMapping(profile, ControllerAction.DLTRightButton);

                // Update all status indicators
                UpdateStatusIndicator("MainXAxisStatusCircle", mainXAxisMapped);
                UpdateStatusIndicator("MainYAxisStatusCircle", mainYAxisMapped);
                UpdateStatusIndicator("ThrottleControlStatusCircle", throttleMapped);
                UpdateStatusIndicator("FuelControlStatusCircle", fuelMapped);
                UpdateStatusIndicator("PWRControlStatusCircle", pwrMapped);
                UpdateStatusIndicator("ClutchResetStatusCircle", clutchResetMapped);
                UpdateStatusIndicator("DLTLeftButtonStatusCircle", dltLeftMapped);
                UpdateStatusIndicator("DLTRightButtonStatusCircle", dltRightMapped);
            }

            /// <summary>
            /// Reset all status indicators to default (dim) state
            /// </summary>
            private void ResetAllStatusIndicators()
            {
                // Must list the same circle names the canvas builders assign. A name missing here
                // would keep its last colour when the profile is cleared.
                string[] indicatorNames = {
                    "MainXAxisStatusCircle", "MainYAxisStatusCircle", "ThrottleControlStatusCircle",
                    "FuelControlStatusCircle", "PWRControlStatusCircle", "ClutchResetStatusCircle",
                    "DLTLeftButtonStatusCircle", "DLTRightButtonStatusCircle"
                };

                foreach (var name in indicatorNames)
                {
                    var statusCircle = PreviewCanvas.FindName(name) as Ellipse;
                    if (statusCircle != null)
                    {
                        statusCircle.Fill = inactiveBrush;
                    }
                }
            }

            /// <summary>
            /// Check if a control has proper mapping in the profile
            /// </summary>
            private bool CheckControlMapping(ControllerProfile profile, ControllerAction action)
            {
                // A null profile or a null ControllerSettings counts as unmapped.
                if (profile?.ControllerSettings == null) return false;

                // Returns on the first controller button or axis whose MappedAction equals the
                // action. A null Buttons or Axes list is skipped.
                foreach (var controller in profile.ControllerSettings)
                {
                    // Check buttons
                    if (controller.Buttons?.Any(b => b.MappedAction == action) == true)
                        return true;

                    // Check axes
                    if (controller.Axes?.Any(a => a.MappedAction == action) == true)
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Update DLT mapping status tracker
            /// </summary>
            private void UpdateDLTMappingStatus()
            {
                // The tracker and the preview state are refreshed together, so the create-profile
                // checks see button flags and axis flags from the same moment.
                try
                {
                    // Update the mapping status tracker with current controller state
                    statusTracker.UpdateFromController(controllerManager);

                    // Update preview state with mapping info
                    previewState.UpdateMappingStatus(controllerManager);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"DLT mapping status update error: {ex.Message}");
                }
            }

            /// <summary>
            /// Update compact status indicators - ULTRA FAST for immediate feedback
            /// </summary>
            private void UpdateCompactStatusIndicators()
            {
                // Update all status indicators immediately for instant feedback
                UpdateStatusIndicator("MainXAxisStatusCircle", previewState.IsMainXAxisMapped);
                // These flags come from previewState, refreshed every 100 ms. They reflect live
                // mapping status rather than a saved profile's contents.
                UpdateStatusIndicator("MainYAxisStatusCircle", previewState.IsMainYAxisMapped);
                UpdateStatusIndicator("ThrottleControlStatusCircle", previewState.IsVerticalAxisMapped);
                UpdateStatusIndicator("FuelControlStatusCircle", previewState.IsFuelControlMapped);
                UpdateStatusIndicator("PWRControlStatusCircle", previewState.IsPWRControlMapped);
                UpdateStatusIndicator("ClutchResetStatusCircle", previewState.IsClutchResetMapped);
                UpdateStatusIndicator("DLTLeftButtonStatusCircle", previewState.IsDLTLeftButtonMapped);
                UpdateStatusIndicator("DLTRightButtonStatusCircle", previewState.IsDLTRightButtonMapped);
            }

            /// <summary>
            /// Update individual status indicator - instant response
            /// </summary>
            private void UpdateStatusIndicator(string indicatorName, bool isMapped)
            {
                // A circle that is not found is ignored, so the call is harmless when the
                // indicators have not been built.
                var statusCircle = PreviewCanvas.FindName(indicatorName) as Ellipse;
                if (statusCircle != null)
                {
                    statusCircle.Fill = isMapped ? activeBrush : inactiveBrush;
                }
            }

            /// <summary>
            /// Enhanced profile validation that considers mapping completeness
            /// </summary>
            private void UpdateProfileStatesEnhanced()
            {
                // Sets the same four row flags as UpdateProfileStates, every 100 ms, without the
                // selection reconciliation and recovery step. It then adds IsIncomplete, which can
                // be true only on the active row, and only for DLT windows.
                var connectedGUIDs = controllerManager.GetConnectedControllerGUIDs();

                foreach (var profile in Profiles)
                {
                    var profileData = profile.GetProfile();
                    profile.IsCompatible = IsProfileCompatible(profileData, connectedGUIDs);
                    profile.IsSelected = selectedProfile?.Id == profileData.Id;
                    profile.IsActive = controllerManager.ActiveProfile?.Id == profileData.Id;
                    profile.IsModified = controllerManager.IsEditingProfile &&
                                       controllerManager.ActiveProfile?.Id == profileData.Id &&
                                       controllerManager.HasUnsavedChanges;

                    // Check if profile is complete for DLT operation
                    bool isComplete = simulatorType != QuadeLia.Views.Tests.PBM.ControllerMapping.Models.SimulatorType.DLT || IsProfileCompleteForDLT(profileData);

                    // Flag the active profile when it is incomplete
                    profile.IsIncomplete = profile.IsActive && !isComplete;
                }
            }

            /// <summary>
            /// Check if a profile has all required mappings for DLT operation
            /// </summary>
            private bool IsProfileCompleteForDLT(ControllerProfile profile)
            {
                try
                {
                    // A profile without controller settings is incomplete. This also covers newly
                    // created template profiles with no connected controllers.
                    if (profile?.ControllerSettings == null) return false;

                    // Check for required DLT controls
                    bool hasMainX = CheckControlMapping(profile, ControllerAction.MainPointerX);
                    bool hasMainY = CheckControlMapping(profile, ControllerAction.MainPointerY);
                    bool hasThrottle = CheckControlMapping(profile, ControllerAction.VerticalPointer);
                    // Either the plain DLT button action or the combined DLT-and-clutch-reset
                    // action satisfies each side. Fuel, power and clutch reset are not required.
                    bool hasDLTLeft = CheckControlMapping(profile, ControllerAction.DLTLeftButton) ||
                                     CheckControlMapping(profile, ControllerAction.DLTLeftAndClutchReset);
                    bool hasDLTRight = CheckControlMapping(profile, ControllerAction.DLTRightButton) ||
                                      CheckControlMapping(profile, ControllerAction.DLTRightAndClutchReset);

                    // All five must be present. For example, a profile missing only the right DLT
                    // button is reported incomplete.
                    return hasMainX && hasMainY && hasThrottle && hasDLTLeft && hasDLTRight;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Profile completeness check error: {ex.Message}");
                    return false;
                }
            }

            /// <summary>
            /// Check if all required mappings are complete (for Create Profile button)
            /// </summary>
            private bool AreRequiredMappingsComplete()
            {
                try
                {
                    // Check the preview state mapping status
                    bool hasMainX = previewState.IsMainXAxisMapped;
                    bool hasMainY = previewState.IsMainYAxisMapped;
                    bool hasThrottle = previewState.IsVerticalAxisMapped;
                    bool hasDLTLeft = statusTracker.IsDLTLeftButtonMapped;
                    bool hasDLTRight = statusTracker.IsDLTRightButtonMapped;

                    return hasMainX && hasMainY && hasThrottle && hasDLTLeft && hasDLTRight;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Required mappings check error: {ex.Message}");
                    return false;
                }
            }

            /// <summary>
            /// Get list of missing required mappings for user feedback
            /// </summary>
            private string GetMissingRequiredMappings()
            {
                try
                {
                    // Checks the same five items as AreRequiredMappingsComplete, in the same
                    // order.
                    var missing = new List<string>();

                    if (!previewState.IsMainXAxisMapped) missing.Add("Main X-Axis");
                    if (!previewState.IsMainYAxisMapped) missing.Add("Main Y-Axis");
                    if (!previewState.IsVerticalAxisMapped) missing.Add("Vertical Pointer (Azimuth)");
                    if (!statusTracker.IsDLTLeftButtonMapped) missing.Add("DLT Left Button");
                    if (!statusTracker.IsDLTRightButtonMapped) missing.Add("DLT Right Button");

                    // Lists the missing items, comma-separated, for example "Main Y-Axis, DLT
                    // Right Button". It returns "None" when nothing is missing.
                    return missing.Any() ? string.Join(", ", missing) : "None";
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Missing mappings check error: {ex.Message}");
                    return "Unable to determine missing mappings";
                }
            }

            /// <summary>
            /// Show dialog for profiles missing required mappings, giving the user the
            /// option to go to the mapping area to fix them.
            /// </summary>
            private async Task<bool> ShowIncompleteProfileDialogAsync(string profileName)
            {
                try
                {
                    // The listed items come from the live preview and tracker state, not from the
                    // named profile's own mappings.
                    var missingMappings = GetMissingRequiredMappings();

                    var dialog = new ContentDialog
                    {
                        Title = "Profile Incomplete",
                        Content = new StackPanel
                        {
                            Spacing = 8,
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = $"'{profileName}' is missing required mappings:",
                                    TextWrapping = TextWrapping.Wrap
                                },
                                new TextBlock
                                {
                                    Text = missingMappings,
                                    TextWrapping = TextWrapping.Wrap,
                                    Opacity = 0.85
                                }
                            }
                        },
                        PrimaryButtonText = "Fix Now",
                        SecondaryButtonText = "Use Anyway",
                        XamlRoot = Content.XamlRoot
                    };

                    // True only for the "Fix Now" button. "Use Anyway", dismissal and any failure
                    // showing the dialog all return false.
                    var result = await dialog.ShowAsync();
                    return result == ContentDialogResult.Primary;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Incomplete profile dialog error: {ex.Message}");
                    return false;
                }
            }

            /// <summary>
            /// Switch back to the settings view where the required mappings
            /// ("Main X-Axis", "Main Y-Axis", "Vertical Pointer (Azimuth)",
            /// "DLT Left Button", "DLT Right Button") are configured.
            /// </summary>
            private void ScrollToRequiredMappings()
            {
                try
                {
                    // Acts only when the help viewer exists. It forces the settings view visible
                    // and the help view collapsed, scrolls to the top, then moves focus to the
                    // back button.
                    if (HelpScrollViewer != null)
                    {
                        // Required mappings live in the settings view
                        HelpScrollViewer.Visibility = Visibility.Collapsed;
                        SettingsContent.Visibility = Visibility.Visible;

                        // Scroll the settings panel to the top
                        ControllerScrollViewer?.ChangeView(null, 0, null, true);

                        // Move focus to the window's back button to avoid deep auto-scroll
                        BackButton?.Focus(FocusState.Programmatic);
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Scroll to required mappings error: {ex.Message}");
                }
            }

            #region Enhanced Notification System

            /// <summary>
            /// Only one banner is shown at a time. A new call overwrites the text and style,
            /// restarts the four-second auto-hide, and cancels the previous call's pending hide.
            /// Failures are logged and swallowed.
            /// </summary>
            private void ShowEnhancedNotification(string title, string message, NotificationType type)
            {
                try
                {
                    // Cancel any existing notification timer
                    notificationCancellation?.Cancel();
                    // The token is captured in a local, so the continuation below checks its own
                    // notification's token, not whichever source the field holds later.
                    var cts = new CancellationTokenSource();
                    var cancellationToken = cts.Token;
                    notificationCancellation = cts;

                    // Set notification content
                    NotificationTitle.Text = title;
                    NotificationText.Text = message;

                    // Set notification style based on type
                    switch (type)
                    {
                        case NotificationType.Success:
                            NotificationIcon.Glyph = "\uE73E"; // Checkmark circle icon
                            // Success and Info use the same green styling and differ only in the
                            // glyph.
                            NotificationBanner.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0));
                            NotificationIcon.Foreground = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0));
                            NotificationTitle.Foreground = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0));
                            break;

                        case NotificationType.Warning:
                            NotificationIcon.Glyph = "\uE783"; // Warning triangle icon
                            NotificationBanner.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 241, 196, 15));
                            NotificationIcon.Foreground = new SolidColorBrush(Color.FromArgb(255, 241, 196, 15));
                            NotificationTitle.Foreground = new SolidColorBrush(Color.FromArgb(255, 241, 196, 15));
                            break;

                        case NotificationType.Error:
                            NotificationIcon.Glyph = "\uE711"; // Cancel circle icon
                            NotificationBanner.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 241, 75, 75));
                            NotificationIcon.Foreground = new SolidColorBrush(Color.FromArgb(255, 241, 75, 75));
                            NotificationTitle.Foreground = new SolidColorBrush(Color.FromArgb(255, 241, 75, 75));
                            break;

                        case NotificationType.Info:
                        default:
                            NotificationIcon.Glyph = "\uE946"; // Info circle icon
                            NotificationBanner.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0));
                            NotificationIcon.Foreground = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0));
                            NotificationTitle.Foreground = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0));
                            break;
                    }

                    // Show notification
                    NotificationBanner.Visibility = Visibility.Visible;

                    // Auto-hide after 4 seconds with proper cancellation handling
                    Task.Delay(4000, cancellationToken).ContinueWith(task =>
                    {
                        // Only hide if not cancelled by a new notification
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            // A continuation registered with no options runs even when the delay
                            // is cancelled, hence the check above. For example, with banner A at 0
                            // s and banner B at 3 s, A's continuation sees cancellation and does
                            // nothing, and B hides at 7 s. The hide is queued on the window's
                            // dispatcher queue because the continuation runs on the thread pool.
                            DispatcherQueue.TryEnqueue(() =>
                            {
                                NotificationBanner.Visibility = Visibility.Collapsed;
                            });
                        }
                    }, TaskScheduler.Default);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Enhanced notification error: {ex.Message}");
                }
            }

            /// <summary>
            /// Cancelling first makes the pending auto-hide a no-op, so it cannot fire later on a
            /// banner shown after this one.
            /// </summary>
            private void OnNotificationCloseClick(object sender, RoutedEventArgs e)
            {
                // Cancel any pending auto-hide and hide notification
                notificationCancellation?.Cancel();
                NotificationBanner.Visibility = Visibility.Collapsed;
            }

            #endregion

            /// <summary>
            /// A one-shot 50 ms timer that stops itself on its first tick. By then the XAML tree is
            /// loaded, so the scroll viewer and back button can be configured.
            /// </summary>
            private void SetupTextBoxFocusPrevention()
            {
                // Use a timer to ensure the UI is fully loaded before setting up focus management
                var dispatcherQueue = DispatcherQueue.GetForCurrentThread();
                var setupTimer = dispatcherQueue.CreateTimer();
                setupTimer.Interval = TimeSpan.FromMilliseconds(50);
                setupTimer.Tick += (sender, args) =>
                {
                    setupTimer.Stop();

                    // Prevent automatic scrolling when elements get focus
                    if (ControllerScrollViewer != null)
                    {
                        ControllerScrollViewer.BringIntoViewOnFocusChange = false;
                    }

                    // Set focus to a safe element (Back button) to prevent initial scroll issues
                    BackButton?.Focus(FocusState.Programmatic);
                };
                setupTimer.Start();

            }

            /// <summary>
            /// Configure help content based on simulator type
            /// </summary>
            private void ConfigureHelpContent()
            {
                // Only the two known simulator types change visibility. Any other value leaves
                // both help sections as declared in XAML.
                try
                {
                    if (DLTHelpSections != null && RCHelpSections != null)
                    {
                        if (simulatorType == QuadeLia.Views.Tests.PBM.ControllerMapping.Models.SimulatorType.DLT)
                        {
                            // Show DLT sections, hide RC sections
                            DLTHelpSections.Visibility = Visibility.Visible;
                            RCHelpSections.Visibility = Visibility.Collapsed;
                        }
                        else if (simulatorType == QuadeLia.Views.Tests.PBM.ControllerMapping.Models.SimulatorType.RC)
                        {
                            // Show RC sections, hide DLT sections
                            DLTHelpSections.Visibility = Visibility.Collapsed;
                            RCHelpSections.Visibility = Visibility.Visible;
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"ConfigureHelpContent error: {ex.Message}");
                }
            }

            #region State Management Methods

            /// <summary>
            /// Hides the main controller area along with the other panels, so only the loading
            /// panel is visible while initialization runs.
            /// </summary>
            private void ShowLoadingState()
            {
                LoadingStatePanel.Visibility = Visibility.Visible;
                ErrorStatePanel.Visibility = Visibility.Collapsed;
                EmptyStatePanel.Visibility = Visibility.Collapsed;
                ControllerScrollViewer.Visibility = Visibility.Collapsed;
            }

            /// <summary>
            /// The message is written after the panels switch, and it replaces any earlier error
            /// text.
            /// </summary>
            private void ShowErrorState(string errorMessage)
            {
                LoadingStatePanel.Visibility = Visibility.Collapsed;
                ErrorStatePanel.Visibility = Visibility.Visible;
                EmptyStatePanel.Visibility = Visibility.Collapsed;
                ControllerScrollViewer.Visibility = Visibility.Collapsed;

                ErrorMessageText.Text = errorMessage;
            }

            /// <summary>
            /// Leaves the choice between the empty panels and the content to UpdateUIState, based
            /// on the counts loaded during initialization.
            /// </summary>
            private void ShowMainContent()
            {
                LoadingStatePanel.Visibility = Visibility.Collapsed;
                ErrorStatePanel.Visibility = Visibility.Collapsed;

                // Update UI state based on what controllers/profiles are available
                UpdateUIState();
            }

            /// <summary>
            /// Resets and reinitializes the manager, then repeats the profile load, matching, timer
            /// start and canvas build. No timeout applies on this path, and an error returns the
            /// window to the error panel.
            /// </summary>
            private async void OnRetryInitializationClick(object sender, RoutedEventArgs e)
            {
                try
                {
                    ShowLoadingState();

                    // Force a reset and retry
                    await controllerManager.ResetAndReinitializeAsync();

                    // Continue with rest of initialization
                    await PerformRestOfInitializationAsync();
                    ShowMainContent();
                }
                catch (Exception ex)
                {
                    ShowErrorState($"Retry failed: {ex.Message}");
                }
            }

            #endregion

            /// <summary>
            /// Runs on every activation. Moving focus to the back button and jumping to the top
            /// stops a focused control from scrolling the settings panel.
            /// </summary>
            private void OnWindowActivated(object sender, WindowActivatedEventArgs e)
            {
                // Set focus to back button when window becomes active to prevent scrolling
                if (BackButton != null)
                {
                    BackButton.Focus(FocusState.Programmatic);
                }

                // Ensure scroll position stays at top
                if (ControllerScrollViewer != null)
                {
                    ControllerScrollViewer.ChangeView(null, 0, null, true);
                }
            }

            /// <summary>
            /// For a DLT window with an incomplete active profile, the user is asked first. "Fix
            /// Now" keeps the window open and shows the mapping settings. "Use Anyway" or a dialog
            /// failure falls through and closes the window.
            /// </summary>
            private async void OnBackButtonClick(object sender, RoutedEventArgs e)
            {
                // Check whether the active profile contains all required DLT mappings
                var activeProfile = controllerManager?.ActiveProfile;
                if (activeProfile != null && simulatorType == QuadeLia.Views.Tests.PBM.ControllerMapping.Models.SimulatorType.DLT && !IsProfileCompleteForDLT(activeProfile))
                {
                    var shouldReturn = await ShowIncompleteProfileDialogAsync(activeProfile.Name);
                    if (shouldReturn)
                    {
                        ScrollToRequiredMappings();
                        return;
                    }
                }

                // The timers are stopped before Close, so no tick runs against a closing window.
                // Dispose later stops them again and detaches them.
                updateTimer.Stop();
                statusUpdateTimer.Stop();

                // Hide notification if showing
                notificationCancellation?.Cancel();

                Close();
            }

            /// <summary>
            /// Each click toggles between the help viewer and the settings panel and resets the
            /// newly visible one to the top.
            /// </summary>
            private void OnHelpButtonClick(object sender, RoutedEventArgs e)
            {
                // Toggle help visibility
                isHelpVisible = !isHelpVisible;

                if (isHelpVisible)
                {
                    // Show help panel, hide settings
                    HelpScrollViewer.Visibility = Visibility.Visible;
                    SettingsContent.Visibility = Visibility.Collapsed;

                    // Ensure help panel opens at the top
                    if (HelpScrollViewer != null)
                    {
                        // Disable BringIntoView to prevent auto-scrolling when focusing expander items
                        HelpScrollViewer.BringIntoViewOnFocusChange = false;
                        HelpScrollViewer.ChangeView(null, 0, null, true);
                    }
                }
                else
                {
                    // Show settings panel, hide help
                    HelpScrollViewer.Visibility = Visibility.Collapsed;
                    SettingsContent.Visibility = Visibility.Visible;

                    // Reset settings panel scroll position
                    if (ControllerScrollViewer != null)
                    {
                        // Disable BringIntoView to prevent auto-scrolling when focusing expander items
                        ControllerScrollViewer.BringIntoViewOnFocusChange = false;
                        ControllerScrollViewer.ChangeView(null, 0, null, true);
                    }

                    // Set focus to window's back button to avoid triggering help expanders
                    BackButton?.Focus(FocusState.Programmatic);
                }
            }

            private void OnProfileNameTextChanged(object sender, TextChangedEventArgs e)
            {
                // Re-evaluated on each keystroke, so the create button follows the current name.
                UpdateCreateProfileButtonState();
            }

            /// <summary>
            /// Enabled only when the trimmed name is not blank, at least one controller is
            /// connected, and no existing profile has the same name, compared case-insensitively.
            /// For example, "Stick" is rejected if "stick" exists.
            /// </summary>
            private void UpdateCreateProfileButtonState()
            {
                var profileName = ProfileNameTextBox?.Text?.Trim() ?? "";
                bool hasControllers = Controllers?.Count > 0;
                // Compares against view-model names, so a rename made through OnEditProfileClick
                // counts straight away.
                bool hasUniqueName = !Profiles.Any(p => p.Name.Equals(profileName, StringComparison.OrdinalIgnoreCase));

                CreateProfileButton.IsEnabled = !string.IsNullOrWhiteSpace(profileName) &&
                                              hasControllers &&
                                              hasUniqueName;
            }

            /// <summary>
            /// Validates the name again, since the button state may lag behind the text. For DLT it
            /// also requires the live required mappings. It then creates the profile through the
            /// manager, makes it active, saves, uploads usage data and refreshes the rows.
            /// </summary>
            private async void OnCreateProfileClick(object sender, RoutedEventArgs e)
            {
                var profileName = ProfileNameTextBox.Text?.Trim();

                if (string.IsNullOrEmpty(profileName))
                {
                    ShowEnhancedNotification("Validation Error", "Please enter a profile name", NotificationType.Warning);
                    return;
                }

                // Same case-insensitive uniqueness rule as UpdateCreateProfileButtonState.
                if (Profiles.Any(p => p.Name.Equals(profileName, StringComparison.OrdinalIgnoreCase)))
                {
                    ShowEnhancedNotification("Validation Error", "A profile with this name already exists", NotificationType.Warning);
                    return;
                }

                // Check if required mappings are complete before allowing profile creation
                if (simulatorType == QuadeLia.Views.Tests.PBM.ControllerMapping.Models.SimulatorType.DLT && !AreRequiredMappingsComplete())
                {
                    var missingMappings = GetMissingRequiredMappings();
                    ShowEnhancedNotification("Missing Required Controls",
                        $"Please map these required controls first: {missingMappings}",
                        NotificationType.Warning);
                    return;
                }

                try
                {
                    // A null result adds nothing and shows no message.
                    var newProfile = controllerManager.CreateProfile(profileName);

                    if (newProfile != null)
                    {
                        var profileViewModel = new ControllerProfileViewModel(newProfile);
                        Profiles.Add(profileViewModel);

                        ProfileNameTextBox.Text = string.Empty;
                        UpdateCreateProfileButtonState();

                        // Auto-load the newly created profile
                        selectedProfile = profileViewModel;
                        // The new profile becomes both the selection and the active, edited
                        // profile, so the rows refreshed below show it as active.
                        controllerManager.ActiveProfile = newProfile;
                        controllerManager.LoadProfile(newProfile);
                        controllerManager.IsEditingProfile = true;

                        // Explicitly save the profiles to ensure persistence
                        await controllerManager.SaveProfilesAsync();
                        // The usage upload comes after the save and swallows its own errors, so a
                        // failed upload cannot undo or report against the created profile.
                        await UploadActiveControllerProfileAsync();

                        UpdateProfileStates();
                        UpdateUIState();

                        // Notify UI that Profiles collection has changed
                        OnPropertyChanged(nameof(Profiles));

                        ShowEnhancedNotification("Profile Created",
                            $"Profile '{profileName}' created successfully",
                            NotificationType.Success);
                    }
                }
                catch (Exception ex)
                {
                    ShowEnhancedNotification("Error", $"Error creating profile: {ex.Message}", NotificationType.Error);

                }
            }

            /// <summary>
            /// The button's Tag must carry the row's view model, or the click does nothing. The
            /// profile becomes active and edited, the preview is reset from its mappings, a usage
            /// upload starts without being awaited, and a DLT window checks whether the profile is
            /// complete.
            /// </summary>
            private void OnLoadProfileClick(object sender, RoutedEventArgs e)
            {
                if (sender is Button button && button.Tag is ControllerProfileViewModel profileViewModel)
                {
                    var profile = profileViewModel.GetProfile();

                    controllerManager.LoadProfile(profile);
                    selectedProfile = profileViewModel;
                    controllerManager.ActiveProfile = profile;
                    controllerManager.IsEditingProfile = true;

                    // Update preview display with the loaded profile's mappings
                    previewState.UpdateFromProfile(profile);
                    // Not awaited. UploadActiveControllerProfileAsync catches its own exceptions,
                    // so an upload failure does not surface in this handler.
                    _ = UploadActiveControllerProfileAsync();
                    UpdateProfileStates();

                    ShowEnhancedNotification("Profile Loaded",
                        $"Profile '{profile.Name}' loaded",
                        NotificationType.Success);

                    // Check for incomplete profile and prompt the user
                    if (simulatorType == QuadeLia.Views.Tests.PBM.ControllerMapping.Models.SimulatorType.DLT && !IsProfileCompleteForDLT(profile))
                    {
                        // The incomplete-profile dialog is queued rather than shown inline, so the
                        // handler returns, and the rows and banner update, before the dialog
                        // opens.
                        DispatcherQueue.TryEnqueue(async () =>
                        {
                            var shouldEdit = await ShowIncompleteProfileDialogAsync(profile.Name);
                            if (shouldEdit)
                            {
                                ScrollToRequiredMappings();
                            }
                        });
                    }
                }
            }

            /// <summary>
            /// Asks for a name pre-filled with the standard profile's name, then builds a new
            /// profile from the standard mappings, adds it to the manager and this list, makes it
            /// active and saves it. Cancelling, a blank name or a duplicate name stops before
            /// anything is created.
            /// </summary>
            private async void OnLoadStandardProfileClick(object sender, RoutedEventArgs e)
            {
                if (sender is Button button && button.Tag is DefaultProfile standardProfile)
                {
                    // Create an editable text box with the default name pre-selected
                    var nameTextBox = new TextBox
                    {
                        Text = standardProfile.Name,
                        SelectionStart = 0,
                        SelectionLength = standardProfile.Name.Length
                    };

                    var dialog = new ContentDialog
                    {
                        Title = "Create Profile from Standard",
                        Content = new StackPanel
                        {
                            Spacing = 16,
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = $"Create a new profile based on '{standardProfile.Name}':",
                                    TextWrapping = TextWrapping.Wrap
                                },
                                nameTextBox
                            }
                        },
                        PrimaryButtonText = "Create",
                        CloseButtonText = "Cancel",
                        XamlRoot = Content.XamlRoot
                    };

                    // Only the primary "Create" result continues; Cancel and dismissal return
                    // without a message.
                    var result = await dialog.ShowAsync();
                    if (result == ContentDialogResult.Primary)
                    {
                        var profileName = nameTextBox.Text?.Trim();

                        if (string.IsNullOrEmpty(profileName))
                        {
                            ShowEnhancedNotification("Validation Error", "Profile name cannot be empty", NotificationType.Warning);
                            return;
                        }

                        // Check for existing name and prompt to rename
                        if (Profiles.Any(p => p.GetProfile().Name.Equals(profileName, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Same case-insensitive duplicate rule as manual creation, but read
                            // through GetProfile().Name.
                            ShowEnhancedNotification("Validation Error", "A profile with this name already exists", NotificationType.Warning);
                            return;
                        }

                        try
                        {
                            // The profile can come back without any controllers if none of the
                            // connected controllers is recognized. CreateProfileFromStandard has
                            // already shown the template notice in that case.
                            var newProfile = CreateProfileFromStandard(standardProfile, profileName);

                            if (newProfile != null)
                            {
                                // Add to profiles collection
                                controllerManager.Profiles.Add(newProfile);

                                // Unlike OnCreateProfileClick, the profile is added straight to
                                // controllerManager.Profiles above, then wrapped for this list.
                                var profileViewModel = new ControllerProfileViewModel(newProfile);
                                Profiles.Add(profileViewModel);
                                selectedProfile = profileViewModel; // Update selection to reflect the soon-to-be active profile
                                
                                // Load and assign the profile to the controller manager
                                controllerManager.ActiveProfile = newProfile;
                                controllerManager.LoadProfile(newProfile);
                                controllerManager.IsEditingProfile = true;
                                
                                // Update preview display with the standard profile mappings
                                previewState.UpdateFromProfile(newProfile);

                                // Save the profile to ensure it persists
                                await controllerManager.SaveProfilesAsync();

                                // Runs after the save, so the active and modified flags reflect
                                // the saved state.
                                UpdateProfileStates();

                                ShowEnhancedNotification("Profile Created",
                                    $"Profile '{profileName}' created from '{standardProfile.Name}'",
                                    NotificationType.Success);
                            }
                        }
                        catch (Exception ex)
                        {
                            ShowEnhancedNotification("Error", $"Error creating profile: {ex.Message}", NotificationType.Error);
                        }
                    }
                }
            }

            /// <summary>
            /// Deletes only after the user confirms. The row is removed from this list and the
            /// profile from the manager, and the active state is cleared if it was the selected
            /// profile, before the changes are saved.
            /// </summary>
            private async void OnDeleteProfileClick(object sender, RoutedEventArgs e)
            {
                if (sender is Button button && button.Tag is ControllerProfileViewModel profileViewModel)
                {
                    var profile = profileViewModel.GetProfile();

                    var dialog = new ContentDialog
                    {
                        Title = "Delete Profile",
                        Content = $"Are you sure you want to delete the profile '{profile.Name}'?",
                        PrimaryButtonText = "Delete",
                        CloseButtonText = "Cancel",
                        XamlRoot = Content.XamlRoot
                    };

                    var result = await dialog.ShowAsync();
                    if (result == ContentDialogResult.Primary)
                    {
                        try
                        {
                            // Removing the row first fires OnProfilesCollectionChanged, which
                            // queues a panel refresh. UpdateUIState is also called directly below.
                            Profiles.Remove(profileViewModel);
                            controllerManager.RemoveProfile(profile);

                            // Clear selection if deleted profile was selected
                            if (selectedProfile == profileViewModel)
                            {
                                // The active profile and the editing flag are cleared only when
                                // the deleted row was the selection, compared by reference to the
                                // same view model.
                                selectedProfile = null;
                                controllerManager.ActiveProfile = null;
                                controllerManager.IsEditingProfile = false;
                            }

                            // Saved after the removal and selection changes, so the stored list no
                            // longer contains the profile.
                            await controllerManager.SaveProfilesAsync();

                            ShowEnhancedNotification("Profile Deleted",
                                $"Profile '{profile.Name}' deleted",
                                NotificationType.Success);

                            UpdateUIState();
                        }
                        catch (Exception ex)
                        {
                            ShowEnhancedNotification("Error", $"Error deleting profile: {ex.Message}", NotificationType.Error);
                        }
                    }
                }
            }

            /// <summary>
            /// Renames after confirmation. The trimmed name must not be blank and must not match
            /// another row, compared case-insensitively, with the edited row excluded so re-saving
            /// the same name in different case is allowed.
            /// </summary>
            private async void OnEditProfileClick(object sender, RoutedEventArgs e)
            {
                if (sender is Button button && button.Tag is ControllerProfileViewModel profileViewModel)
                {
                    var profile = profileViewModel.GetProfile();

                    var nameTextBox = new TextBox
                    {
                        Text = profile.Name,
                        SelectionStart = 0,
                        SelectionLength = profile.Name.Length
                    };

                    var dialog = new ContentDialog
                    {
                        Title = "Edit Profile Name",
                        Content = nameTextBox,
                        PrimaryButtonText = "Save",
                        CloseButtonText = "Cancel",
                        XamlRoot = Content.XamlRoot
                    };

                    var result = await dialog.ShowAsync();
                    if (result == ContentDialogResult.Primary)
                    {
                        var newName = nameTextBox.Text?.Trim();
                        if (string.IsNullOrEmpty(newName))
                        {
                            ShowEnhancedNotification("Validation Error", "Profile name cannot be empty", NotificationType.Warning);
                            return;
                        }

                        // Check for duplicate name (excluding current profile)
                        if (Profiles.Any(p => p != profileViewModel && p.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
                        {
                            ShowEnhancedNotification("Validation Error", "A profile with this name already exists", NotificationType.Warning);
                            return;
                        }

                        try
                        {
                            // The name is set on the view model before the save, and the profiles
                            // are saved through the manager afterwards.
                            profileViewModel.Name = newName;
                            await controllerManager.SaveProfilesAsync();

                            UpdateProfileStates();

                            ShowEnhancedNotification("Profile Updated",
                                $"Profile renamed to '{newName}'",
                                NotificationType.Success);
                        }
                        catch (Exception ex)
                        {
                            ShowEnhancedNotification("Error", $"Error renaming profile: {ex.Message}", NotificationType.Error);
                        }
                    }
                }
            }

            /// <summary>
            /// Builds a profile with a new Id and UTC timestamps. It adds a mapped copy of each
            /// connected controller whose Name is listed exactly in the standard profile's
            /// RecognizedNames. With no such controller, the profile has no controllers and the
            /// user sees a template notice.
            /// </summary>
            private ControllerProfile CreateProfileFromStandard(DefaultProfile standardProfile, string profileName)
            {
                try
                {
                    var newProfile = new ControllerProfile
                    {
                        Id = Guid.NewGuid(),
                        Name = profileName,
                        CreatedDate = DateTime.UtcNow,
                        ModifiedDate = DateTime.UtcNow,
                        ControllerSettings = new ObservableCollection<ControllerInput>()
                    };

                    // Find compatible controllers from currently connected ones
                    var compatibleControllers = Controllers.Where(c => standardProfile.RecognizedNames.Contains(c.Name)).ToList();


                    // Matching uses Contains on RecognizedNames, so a name that differs in case or
                    // spelling from every entry is not recognized.
                    if (compatibleControllers.Any())
                    {
                        // Create copies of compatible controllers with the standard profile mappings
                        foreach (var originalController in compatibleControllers)
                        {
                            // Mappings are applied to a copy, never to the controller in the live
                            // Controllers collection, so creating a profile does not change the
                            // connected device's current mappings.
                            var controllerCopy = CreateControllerCopy(originalController);
                            DefaultControllerMappings.ApplyMappings(controllerCopy);
                            newProfile.ControllerSettings.Add(controllerCopy);
                        }
                    }
                    else
                    {
                        // No compatible controllers connected - create a template profile
                        ShowEnhancedNotification("Template Profile",
                            $"No compatible controllers connected for '{standardProfile.Name}'. Profile created as template.",
                            NotificationType.Info);
                    }

                    // Returned even when empty; callers treat any non-null result as success.
                    return newProfile;
                }
                catch (Exception)
                {
                    // A bare throw rethrows with the original stack trace. The caller's catch then
                    // reports the error in a banner.
                    throw;
                }
            }

            /// <summary>
            /// Builds a new ControllerInput with a fresh Id and the original's identity fields.
            /// Every axis and button is copied into a new object, so later edits to the copy do not
            /// reach the original. The original's Axes and Buttons must not be null.
            /// </summary>
            private ControllerInput CreateControllerCopy(ControllerInput original)
            {
                var copy = new ControllerInput
                {
                    Id = Guid.NewGuid(),
                    Name = original.Name,
                    GUID = original.GUID,
                    Index = original.Index,
                    IsGameController = original.IsGameController,
                    VendorId = original.VendorId,
                    ProductId = original.ProductId,
                    Axes = new ObservableCollection<ControllerAxis>(),
                    Buttons = new ObservableCollection<ControllerButton>()
                };

                // Copy axes
                foreach (var axis in original.Axes)
                {
                    // Copies the current Value along with the mapping and tuning fields, so the
                    // copy starts from the axis position at the moment it was made.
                    copy.Axes.Add(new ControllerAxis
                    {
                        Index = axis.Index,
                        Name = axis.Name,
                        Value = axis.Value,
                        IsInverted = axis.IsInverted,
                        MappedAction = axis.MappedAction,
                        Sensitivity = axis.Sensitivity,
                        IsTrigger = axis.IsTrigger,
                        TriggerDeadzone = axis.TriggerDeadzone
                    });
                }

                // Copy buttons
                foreach (var button in original.Buttons)
                {
                    // Pressed is copied too, so a button held during creation starts as pressed in
                    // the copy.
                    copy.Buttons.Add(new ControllerButton
                    {
                        Index = button.Index,
                        Name = button.Name,
                        Pressed = button.Pressed,
                        MappedAction = button.MappedAction
                    });
                }

                return copy;
            }

            #endregion

            #region Window Management

            /// <summary>
            /// Unregisters the window and cleans up the size helper before disposing. Handled is
            /// left false so the close goes ahead.
            /// </summary>
            private void OnWindowClosed(object sender, WindowEventArgs args)
            {
                // Clear the tracked window immediately when closed
                ControllerWindowManager.ClearWindow();
                // Pairs with ConfigureWindowSize in the constructor.
                ControllerMappingWindowSizeHelper.Cleanup();

                // Release resources
                Dispose();

                // Allow the window to close
                args.Handled = false;
            }

            #endregion

            #region IDisposable Implementation

            /// <summary>
            /// SuppressFinalize stops the finalizer from running again once cleanup is done.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Only the disposing path does work. It stops and detaches both timers, cancels and
            /// disposes the banner token source, detaches both ControllerManager handlers and
            /// clears the two collections. The finalizer path only marks the object disposed.
            /// </summary>
            private void Dispose(bool disposing)
            {
                // Guarding on _disposed makes repeated calls, from Closed and from an explicit
                // Dispose, harmless.
                if (!_disposed)
                {
                    if (disposing)
                    {
                        // Stop and dispose timers
                        if (updateTimer != null)
                        {
                            updateTimer.Stop();
                            updateTimer.Tick -= OnUpdateTimerTick;
                        }

                        if (statusUpdateTimer != null)
                        {
                            statusUpdateTimer.Stop();
                            statusUpdateTimer.Tick -= OnStatusUpdateTimerTick;
                        }

                        // Cancel any pending notifications
                        notificationCancellation?.Cancel();
                        // The cancel comes before the dispose, so a pending auto-hide continuation
                        // sees cancellation rather than running into a disposed source. The field
                        // is then set to null.
                        notificationCancellation?.Dispose();
                        notificationCancellation = null;

                        // Remove event handlers to prevent memory leaks
                        if (controllerManager != null)
                        {
                            if (controllerManagerPropertyChangedHandler != null)
                            {
                                controllerManager.PropertyChanged -= controllerManagerPropertyChangedHandler;
                            }
                            if (controllerManagerProfilesSavedHandler != null)
                            {
                                controllerManager.ProfilesSaved -= controllerManagerProfilesSavedHandler;
                            }
                        }

                        // Don't dispose the singleton controllerManager - just clear local references
                        // The ControllerManager is a shared singleton that should persist throughout the app lifetime

                        // Clear collections that we own
                        Profiles?.Clear();
                        // Clears only this window's copy of the standard profiles, not
                        // DefaultControllerMappings.AllProfiles.
                        StandardProfiles?.Clear();
                    }
                    _disposed = true;
                }
            }

            // Finalizer in case Dispose is not called
            ~ControllerMappingWindow()
            {
                // Passes false, so only the _disposed flag is set. Managed objects are not touched
                // from the finalizer thread.
                Dispose(false);
            }

            #endregion

            /// <summary>
            /// Sends the active profile, if there is one, to ControllerUsageService. Every
            /// exception is logged and swallowed, so callers may safely fire it without awaiting.
            /// </summary>
            private async Task UploadActiveControllerProfileAsync()
            {
                try
                {
                    if (controllerManager?.ActiveProfile != null)
                    {
                        await ControllerUsageService.Instance.UploadActiveControllerProfileAsync(controllerManager.ActiveProfile);
                    }
                }
                catch (Exception ex)
                {
                    // Telemetry must never affect controller mapping behavior
                    System.Diagnostics.Debug.WriteLine($"[TELEMETRY] Controller usage upload skipped: {ex.Message}");
                }
            }

            /// <summary>
            /// Selects the glyph and colours in ShowEnhancedNotification; any unlisted value is
            /// styled as Info.
            /// </summary>
            private enum NotificationType
            {
                Success,
                Warning,
                Error,
                Info
            }
        }
    }
}
