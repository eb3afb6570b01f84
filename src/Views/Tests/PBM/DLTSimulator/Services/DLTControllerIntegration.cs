using System;
using System.Linq;
using System.Threading.Tasks;
using QuadeLia.Controllers.Models;
using QuadeLia.Controllers.Services;

namespace QuadeLia.Views.Tests.PBM.DLTSimulator.Services
{
    /// <summary>
    /// Service that bridges DLT audio service with the Controller Manager.
    /// Provides controller input mapping for Dichotic Listening Test responses.
    /// </summary>
    public class DLTControllerIntegration
    {
        private readonly ControllerManager _controllerManager;
        private readonly Microsoft.UI.Dispatching.DispatcherQueue _dispatcherQueue;
        private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _inputTimer;
        
        private bool _isInitialized;
        private bool _isDLTActive;

        // Events
        public event EventHandler? DLTLeftPressed;
        public event EventHandler? DLTRightPressed;
        public event EventHandler? ControllerConnected;
        public event EventHandler? ControllerDisconnected;

        /// <summary>
        /// Gets whether a controller is connected for DLT testing.
        /// </summary>
        public bool IsControllerConnected => _controllerManager?.IsControllerConnected == true;

        /// <summary>
        /// Gets whether DLT-compatible button mappings exist.
        /// </summary>
        public bool HasDLTButtonMappings => CheckDLTButtonMappings();

        /// <summary>
        /// Gets the name of the currently active controller profile.
        /// </summary>
        public string ActiveProfileName => _controllerManager?.ActiveProfile?.Name ?? "None";

        /// <summary>
        /// Initializes a new instance of the DLTControllerIntegration class.
        /// </summary>
        public DLTControllerIntegration()
        {
            _controllerManager = ControllerManager.Instance;
            // This captures the dispatcher of the thread that builds the object, so the timer
            // ticks, and the DLT events fire, on that thread. Construct it on the UI thread.
            _dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
            _inputTimer = _dispatcherQueue.CreateTimer();
            // The controller is polled about every 16.67 ms (1000 / 60) instead of waiting for
            // button events.
            _inputTimer.Interval = TimeSpan.FromMilliseconds(16.67); // ~60 FPS
            _inputTimer.Tick += ProcessControllerInput;
            
            // Subscribe to controller manager events
            _controllerManager.PropertyChanged += OnControllerManagerPropertyChanged;
        }

        /// <summary>
        /// Initializes the controller integration.
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            if (_isInitialized) return true;

            try
            {
                var success = await _controllerManager.InitializeAsync();
                if (success)
                {
                    _isInitialized = true;
                    
                    // Check for existing controller
                    if (_controllerManager.IsControllerConnected)
                    {
                        ControllerConnected?.Invoke(this, EventArgs.Empty);
                    }
                }
                return success;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts listening for controller input during DLT testing.
        /// </summary>
        public void StartDLTInput()
        {
            // Input is only started after a successful InitializeAsync. Before that, the call has
            // no effect.
            if (!_isInitialized) return;

            _isDLTActive = true;
            _inputTimer.Start();
        }

        /// <summary>
        /// Stops listening for controller input.
        /// </summary>
        public void StopDLTInput()
        {
            _isDLTActive = false;
            _inputTimer.Stop();
        }

        /// <summary>
        /// Processes controller input and triggers DLT events for mapped buttons.
        /// </summary>
        private void ProcessControllerInput(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
        {
            if (!_isDLTActive || !_controllerManager.IsControllerConnected) return;

            foreach (var controller in _controllerManager.Controllers)
            {
                ProcessControllerButtons(controller);
            }
        }

        /// <summary>
        /// Processes button inputs for a single controller.
        /// </summary>
        private void ProcessControllerButtons(ControllerInput controller)
        {
            foreach (var button in controller.Buttons)
            {
                // An event fires on every tick while a button reads as Pressed. Whether holding a
                // button repeats depends on how ControllerInput reports Pressed.
                if (button.Pressed)
                {
                    // Process individual mappings
                    ProcessButtonAction(button.MappedAction);

                    // Process combined mappings
                    if (button.MappedAction.IsCombinedAction())
                    {
                        var individualActions = button.MappedAction.GetIndividualActions();
                        foreach (var action in individualActions)
                        {
                            ProcessButtonAction(action);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Processes a specific button action and triggers appropriate DLT events.
        /// </summary>
        private void ProcessButtonAction(ControllerAction action)
        {
            switch (action)
            {
                case ControllerAction.DLTLeftButton:
                    DLTLeftPressed?.Invoke(this, EventArgs.Empty);
                    break;
                    
                case ControllerAction.DLTRightButton:
                    DLTRightPressed?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }

        /// <summary>
        /// Checks if the current controller has DLT button mappings configured.
        /// </summary>
        private bool CheckDLTButtonMappings()
        {
            if (!_controllerManager.IsControllerConnected) return false;

            bool hasLeftMapping = false;
            bool hasRightMapping = false;

            foreach (var controller in _controllerManager.Controllers)
            {
                foreach (var button in controller.Buttons)
                {
                    var action = button.MappedAction;
                    
                    if (action == ControllerAction.DLTLeftButton) hasLeftMapping = true;
                    if (action == ControllerAction.DLTRightButton) hasRightMapping = true;
                    
                    // Check combined actions
                    if (action.IsCombinedAction())
                    {
                        var individualActions = action.GetIndividualActions();
                        if (individualActions.Contains(ControllerAction.DLTLeftButton)) hasLeftMapping = true;
                        if (individualActions.Contains(ControllerAction.DLTRightButton)) hasRightMapping = true;
                    }
                }
            }

            // A setup counts as ready only if both ears are mapped somewhere across all connected
            // controllers, not necessarily on one controller.
            return hasLeftMapping && hasRightMapping;
        }

        /// <summary>
        /// Loads or creates a DLT-optimized controller profile.
        /// </summary>
        public void LoadDefaultDLTProfile()
        {
            // An existing profile with DLT mappings is preferred. Only when there is none are the
            // first controller's buttons changed.
            var dltProfile = _controllerManager.Profiles.FirstOrDefault(p => p.HasDLTMappings);
            
            if (dltProfile != null)
            {
                _controllerManager.ActiveProfile = dltProfile;
            }
            else
            {
                CreateDefaultDLTMappings();
            }
        }

        /// <summary>
        /// Creates default DLT button mappings for the connected controller.
        /// </summary>
        private void CreateDefaultDLTMappings()
        {
            if (!_controllerManager.IsControllerConnected) return;

            var firstController = _controllerManager.Controllers.FirstOrDefault();
            if (firstController == null || firstController.Buttons.Count < 2) return;

            // Map first two buttons for DLT if not already mapped
            if (firstController.Buttons[0].MappedAction == ControllerAction.Unassigned)
            {
                firstController.Buttons[0].MappedAction = ControllerAction.DLTLeftButton;
            }

            if (firstController.Buttons[1].MappedAction == ControllerAction.Unassigned)
            {
                firstController.Buttons[1].MappedAction = ControllerAction.DLTRightButton;
            }
        }

        /// <summary>
        /// Gets current controller status information.
        /// </summary>
        public string GetControllerStatus()
        {
            if (!_isInitialized) return "Not initialized";
            
            if (!_controllerManager.IsControllerConnected) return "No controller connected";
            
            var controller = _controllerManager.Controllers.FirstOrDefault();
            if (controller == null) return "Unknown";
            return controller.Name + " - " + (HasDLTButtonMappings ? "DLT Ready" : "Not Configured");
        }

        private void OnControllerManagerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // This compares against the property's name string, so it needs ControllerManager to
            // raise PropertyChanged with exactly "IsControllerConnected".
            if (e.PropertyName == nameof(_controllerManager.IsControllerConnected))
            {
                if (_controllerManager.IsControllerConnected)
                {
                    ControllerConnected?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    ControllerDisconnected?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Disposes the controller integration and releases resources.
        /// </summary>
        public void Dispose()
        {
            // Stopping the timer and unsubscribing releases the reference the singleton
            // ControllerManager holds to this object.
            StopDLTInput();
            _controllerManager.PropertyChanged -= OnControllerManagerPropertyChanged;
        }
    }
}
