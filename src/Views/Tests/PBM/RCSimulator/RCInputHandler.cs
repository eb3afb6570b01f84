using System;
using Windows.Foundation;

namespace QuadeLia.Views.Tests.PBM.RCSimulator
{
    public class RCInputHandler
    {
        #region Fields and Properties
        private readonly RCGameView gameView;

        // RC Controller Integration
        private Services.RCControllerIntegration? controllerIntegration;
        
        // Movement constants
        private const double AZIMUTH_MOVE_SPEED = 420;
        private const double MAIN_MOVE_SPEED = 600;
        
        // Fixed canvas dimensions
        private const double FIXED_WIDTH = 1600;
        private const double FIXED_HEIGHT = 1000;
        
        // Border dimensions  
        private const double AZIMUTH_AREA_WIDTH = 200;
        private const double TOP_BORDER_HEIGHT = 50;
        private const double RIGHT_BORDER_WIDTH = 47;
        
        // Border proximity thresholds
        private const double UPPER_BORDER_BOUNDARY = 45;
        private const double LATERAL_BORDER_BOUNDARY = 85;
        private const double LOWER_BORDER_BOUNDARY = 20;
        
        // Azimuth coordinate boundaries
        private const double AZIMUTH_BOUNDARY_BUFFER = 12;
        private const double JOYSTICK_MODE_LEFT_BOUNDARY = 50;
        
        // Mouse/touch joystick state for main control pointer
        private Point? mouseDragStart = null; // nullable point
        private bool isDragging = false;
        
        // Smoothing parameters
        private const double MIN_MOVEMENT_DISTANCE = 1; // Minimum pixel movement to update UI
        private const double MAX_UPDATE_FREQUENCY_MS = 8; // Maximum 120Hz update frequency
        
        // Gauge smoothing fields
        private double targetFuelAngle = 0;
        private double currentFuelAngle = 0;
        private double targetPowerAngle = 0;
        private double currentPowerAngle = 0;
        private const double GAUGE_SMOOTHING_FACTOR = 8.0;
        private const double GAUGE_DEADZONE = 0.001; // Small deadzone to prevent micro-oscillations
        private const double GAUGE_STABILIZATION_THRESHOLD = 0.01; // Threshold for stopping animation
        
        // Mouse velocity system
        private const double MOUSE_VELOCITY_SCALE = 450; // Maximum velocity in pixels/second
        private const double VIRTUAL_JOYSTICK_RADIUS = 50; // 50 pixels as specified
        
        // DLT button edge detection
        private bool previousDLTLeftState = false;
        private bool previousDLTRightState = false;
        
        // Clutch reset edge detection - prevents repeated needle resets on key hold
        private bool previousClutchResetState = false;

        // Keyboard state tracking
        private readonly bool[] keyStates = new bool[256]; // Track all possible virtual keys
        
        // Velocity tracking
        private Point mouseVelocity = new(0, 0);
        private Point lastMainPointerPosition = new(0, 0);
        private DateTime lastMainPointerUpdate = DateTime.Now;
        #endregion

        #region Constructor
        public RCInputHandler(RCGameView gameView)
        {
            this.gameView = gameView;
            InitializeGaugeSmoothing();
        }

        /// <summary>
        /// Set controller integration
        /// </summary>
        public void SetControllerIntegration(Services.RCControllerIntegration integration)
        {
            // Unsubscribe from previous controller if any
            if (controllerIntegration != null)
            {
                // Old handlers are detached first so that swapping integrations never leaves two
                // subscriptions. Passing null just detaches.
                controllerIntegration.MainPointerAxisChanged -= OnControllerMainPointerAxisChanged;
                controllerIntegration.AzimuthPointerAxisChanged -= OnControllerAzimuthPointerAxisChanged;
            }
            
            controllerIntegration = integration;
            
            // Subscribe to pointer events (replaces button mapping)
            if (controllerIntegration != null)
            {
                controllerIntegration.MainPointerAxisChanged += OnControllerMainPointerAxisChanged;
                controllerIntegration.AzimuthPointerAxisChanged += OnControllerAzimuthPointerAxisChanged;
            }
        }
        
        /// <summary>
        /// Check if controller input should be used (controller connected + pointer mappings configured)
        /// </summary>
        public bool IsControllerActive
        {
            get
            {
                // Controller is only active if it's connected AND pointer mappings are configured
                return (controllerIntegration?.IsControllerConnected ?? false) && 
                       (controllerIntegration?.HasRCPointerMappings ?? false);
            }
        }
        
        
        /// <summary>
        /// Cleanup when input handler is no longer needed
        /// </summary>
        public void Cleanup()
        {
            // After the first call, the integration is null, so repeated calls do nothing.
            if (controllerIntegration != null)
            {
                controllerIntegration.MainPointerAxisChanged -= OnControllerMainPointerAxisChanged;
                controllerIntegration.AzimuthPointerAxisChanged -= OnControllerAzimuthPointerAxisChanged;
                controllerIntegration = null;
            }
        }
        #endregion

        #region Keyboard Input Handling
        
        /// <summary>Handle keyboard key press events</summary>
        public void OnKeyDown(Windows.System.VirtualKey key)
        {
            // Virtual keys of 256 or more are ignored, which keeps the array index in range.
            if ((int)key < keyStates.Length)
            {
                keyStates[(int)key] = true;
            }
        }
        
        /// <summary>Handle keyboard key release events</summary>
        public void OnKeyUp(Windows.System.VirtualKey key)
        {
            if ((int)key < keyStates.Length)
            {
                keyStates[(int)key] = false;
            }
        }
        
        // Azimuth pointer controls (Q = up, A = down)
        private bool IsAzimuthUpPressed => keyStates[(int)Windows.System.VirtualKey.Q];
        private bool IsAzimuthDownPressed => keyStates[(int)Windows.System.VirtualKey.A];
        
        // Fuel/Power gauge controls
        private bool IsFuelDecreasePressed => keyStates[(int)Windows.System.VirtualKey.Q];
        private bool IsFuelIncreasePressed => keyStates[(int)Windows.System.VirtualKey.W];
        private bool IsPowerDecreasePressed => keyStates[(int)Windows.System.VirtualKey.A];
        private bool IsPowerIncreasePressed => keyStates[(int)Windows.System.VirtualKey.S];
        private bool IsClutchResetPressed => keyStates[(int)Windows.System.VirtualKey.D];
        
        // Arrow key controls for main pointer movement
        private bool IsUpArrowPressed => keyStates[(int)Windows.System.VirtualKey.Up];
        private bool IsDownArrowPressed => keyStates[(int)Windows.System.VirtualKey.Down];
        private bool IsLeftArrowPressed => keyStates[(int)Windows.System.VirtualKey.Left];
        private bool IsRightArrowPressed => keyStates[(int)Windows.System.VirtualKey.Right];
        
        // DLT button keyboard controls - Z and / keys only
        private bool IsDLTLeftPressed => keyStates[(int)Windows.System.VirtualKey.Z];
        private bool IsDLTRightPressed => keyStates[191]; // 191 = OemQuestion (/ key)
        #endregion

        #region Mouse/Touch Input Handling
        /// <summary>Handle pointer/touch press events for main control pointer visibility state</summary>
        public void OnPointerPressed(Point position)
        {
            // Pointer input is ignored when the input method is "Keyboard" or the main pointer is
            // hidden. No drag state starts, so OnPointerMoved and UpdateMainPointerMouse stay
            // idle.
            if (!gameView.IsMainPointerVisible || gameView.GameInputMethod == "Keyboard") return;
            
            mouseDragStart = position;
            isDragging = true;
            // Reset velocity
            mouseVelocity = new Point(0, 0);
            
            // Create virtual joystick at press location
            gameView.CreateVirtualJoystick(position);
        }
        
        /// <summary>Handle pointer/touch move events during dragging for main control pointer visibility state</summary>
        public void OnPointerMoved(Point position)
        {
            // Moves are ignored without a preceding press. The input method is checked only on
            // press.
            if (!isDragging || !mouseDragStart.HasValue || !gameView.IsMainPointerVisible) return;
            
            // Update virtual joystick handle position
            gameView.UpdateVirtualJoystickHandle(position, mouseDragStart.Value);
            
            // Calculate drag distance and direction from center
            var dragX = position.X - mouseDragStart.Value.X;
            var dragY = position.Y - mouseDragStart.Value.Y;
            
            // Calculate distance and angle
            var distance = Math.Sqrt(dragX * dragX + dragY * dragY);
            var angle = Math.Atan2(dragY, dragX);
            
            // Cap distance to virtual joystick radius for maximum velocity
            var clampedDistance = Math.Min(distance, VIRTUAL_JOYSTICK_RADIUS);
            
            // Calculate velocity based on distance from center (closer = slower, farther = faster)
            var velocityMagnitude = (clampedDistance / VIRTUAL_JOYSTICK_RADIUS) * MOUSE_VELOCITY_SCALE;
            
            // Y-axis inverted to match keyboard behavior (up is positive Y)
            mouseVelocity = new Point(
                Math.Cos(angle) * velocityMagnitude,
                -Math.Sin(angle) * velocityMagnitude // Inverted Y
            );
            
        }
        
        /// <summary>Handle pointer/touch release events for main control pointer visibility state</summary>
        public void OnPointerReleased()
        {
            if (isDragging)
            {
                // Clearing the velocity on release stops the pointer at once, with no coasting.
                isDragging = false;
                mouseVelocity = new Point(0, 0);
                mouseDragStart = null;
                
                // Hide virtual joystick
                gameView.RemoveVirtualJoystick();
            }
        }
        #endregion

        #region Controller Integration
        
        /// <summary>Handle controller main pointer axis changes</summary>
        private void OnControllerMainPointerAxisChanged(object? sender, Point delta)
        {
            // Only handle pointer movement if main pointer is visible and not emergency
            if (!gameView.IsMainPointerVisible || gameView.IsEmergencyActive) return;
            
            var currentPos = gameView.GetMainPointerPosition();
            if (!currentPos.HasValue) return;
            
            // Apply delta movement
            var newX = currentPos.Value.X + delta.X;
            // Controller Y is subtracted, the opposite sign to the keyboard arrows and the drag
            // velocity.
            var newY = currentPos.Value.Y - delta.Y; // Inverted Y axis for proper movement
            
            // Apply boundaries
            var newPosition = ApplyMainPointerBoundaries(newX, newY);
            
            // Set position if changed
            if (ShouldUpdatePosition(newPosition))
            {
                gameView.SetMainPointerPosition(newPosition.X, newPosition.Y);
                lastMainPointerPosition = newPosition;
                lastMainPointerUpdate = DateTime.Now;
            }
        }
        
        /// <summary>Handle controller azimuth pointer axis changes</summary>
        private void OnControllerAzimuthPointerAxisChanged(object? sender, float delta)
        {
            
            // Only handle pointer movement if azimuth is visible and not emergency
            if (!gameView.IsAzimuthVisible || gameView.IsEmergencyActive) 
            {
                return;
            }
            
            var currentTop = Microsoft.UI.Xaml.Controls.Canvas.GetTop(gameView.AzimuthPointerBorder);
            // Canvas.GetTop returns NaN when Top was never set. The start position falls back to
            // the zero label, then to 500.
            if (double.IsNaN(currentTop))
            {
                // Initialize to reasonable default position
                var zeroLabelTop = Microsoft.UI.Xaml.Controls.Canvas.GetTop(gameView.PublicAzimuthZeroLabel);
                currentTop = !double.IsNaN(zeroLabelTop) ? zeroLabelTop : 500;
            }
            
            // Apply movement in pixels per frame (assuming 60fps)
            var moveDistance = (delta * AZIMUTH_MOVE_SPEED) / 60.0;
            var newTop = currentTop + moveDistance;
            
            // Apply boundaries (same as arrow key logic)
            var topBoundary = CalculateAzimuthTopBoundary();
            var bottomBoundary = CalculateAzimuthBottomBoundary();
            
            
            if (newTop < topBoundary)
            {
                newTop = topBoundary;
                // Azimuth hit top boundary from controller
            }
            else if (newTop > bottomBoundary)
            {
                newTop = bottomBoundary;
                // Azimuth hit bottom boundary from controller
            }
            
            // Only set position if it actually changed
            if (Math.Abs(newTop - currentTop) > 0.1)
            {
                Microsoft.UI.Xaml.Controls.Canvas.SetTop(gameView.AzimuthPointerBorder, newTop);
            }
        }
        #endregion

        #region Main Update Loop
        /// <summary>Update input handling each frame</summary>
        public void UpdateInput(double deltaTime)
        {
            bool isEmergencyActive = gameView.IsEmergencyActive;
            
            // Always update gauge needle smoothing - even during emergency
            UpdateGaugeNeedleSmoothing(deltaTime);
            
            if (isEmergencyActive)
            {
                // Emergency mode: Completely disable ALL movement systems
                // No azimuth, main pointer, keyboard, controller, or mouse/touch movement allowed
                // Only allow fuel/power/clutch controls
                
                UpdateEmergencyControls();
                return; // Exit early, skip ALL movement systems
            }
            
            // Reset edge detection when not in emergency mode
            previousClutchResetState = IsClutchResetPressed;
            
            // Update azimuth pointer (Q=up, A=down) - disabled when controller is active
            if (gameView.IsAzimuthVisible && !IsControllerActive)
            {
                UpdateAzimuthPointer(deltaTime);
            }
            
            // Update main control pointer only if visible - disabled when controller is active
            if (gameView.IsMainPointerVisible && !IsControllerActive)
            {
                UpdateMainPointerKeyboard(deltaTime);
                // Keyboard and drag can both move the pointer in one frame. If the keyboard just
                // wrote a position, the drag move in the same frame usually fails the 8 ms gate in
                // ShouldUpdatePosition.
                if (isDragging)
                {
                    UpdateMainPointerMouse(deltaTime);
                }
            }
            
            // Handle DLT keyboard input (must happen regardless of controller state)
            UpdateDLTKeyboardInput();
            
            // Note: Controller input now handled via events, not polling
        }
        
        /// <summary>Handle gauge needle smoothing for all input types</summary>
        private void UpdateGaugeNeedleSmoothing(double deltaTime)
        {
            // Fuel gauge smoothing - stop when close enough to prevent jitter
            if (Math.Abs(targetFuelAngle - currentFuelAngle) > GAUGE_STABILIZATION_THRESHOLD)
            {
                // Each frame closes a fixed fraction of the gap. With a factor of 8 and deltaTime
                // 1/60, a gap of 1.0 rad moves 0.133 rad. The step becomes unstable if factor
                // times deltaTime exceeds 2.
                var fuelDiff = (targetFuelAngle - currentFuelAngle) * GAUGE_SMOOTHING_FACTOR * deltaTime;
                // Steps of 0.001 rad or less are dropped, so a slow final approach stops instead
                // of writing tiny angle changes.
                if (Math.Abs(fuelDiff) > GAUGE_DEADZONE)
                {
                    currentFuelAngle += fuelDiff;
                    gameView.SetFuelGaugeAngle(currentFuelAngle);
                }
            }
            
            // Power gauge smoothing - stop when close enough to prevent jitter
            if (Math.Abs(targetPowerAngle - currentPowerAngle) > GAUGE_STABILIZATION_THRESHOLD)
            {
                var powerDiff = (targetPowerAngle - currentPowerAngle) * GAUGE_SMOOTHING_FACTOR * deltaTime;
                if (Math.Abs(powerDiff) > GAUGE_DEADZONE)
                {
                    currentPowerAngle += powerDiff;
                    gameView.SetPowerGaugeAngle(currentPowerAngle);
                }
            }
        }
        
        /// <summary>Handle emergency mode controls (fuel/power/clutch only)</summary>
        private void UpdateEmergencyControls()
        {
            // Fuel gauge controls (Q/W keys)
            if (IsFuelDecreasePressed)
                gameView.UpdateFuelGaugeKeyboard(false);
            // Gauge keys act on every frame while held, unlike the clutch, which fires once per
            // press.
            if (IsFuelIncreasePressed)
                gameView.UpdateFuelGaugeKeyboard(true);
                
            // Power gauge controls (A/S keys)
            if (IsPowerDecreasePressed)
                gameView.UpdatePowerGaugeKeyboard(false);
            if (IsPowerIncreasePressed)
                gameView.UpdatePowerGaugeKeyboard(true);
                
            // Manual clutch reset control (D key) - triggers proper clutch reset method
            if (IsClutchResetPressed && !previousClutchResetState)
            {
                gameView.TriggerClutchReset();
            }
            previousClutchResetState = IsClutchResetPressed;
        }
        
        /// <summary>Handle DLT button keyboard input (complete button press cycles)</summary>
        private void UpdateDLTKeyboardInput()
        {
            // DLT input is skipped without integration or when disabled. The edge states are not
            // updated then, so a key held while enabling may register as a fresh press.
            if (gameView.DLTIntegration == null || !gameView.EffectiveDLTEnabled) return;
            
            // Handle DLT Left button (Z key) - complete press cycle on new press
            bool currentDLTLeftState = IsDLTLeftPressed;
            // Fires once per key-down. Holding Z or / does not repeat the button press.
            if (currentDLTLeftState && !previousDLTLeftState)
            {
                gameView.DLTIntegration.HandleButtonPress(true);
            }
            previousDLTLeftState = currentDLTLeftState;
            
            // Handle DLT Right button (/ key) - complete press cycle on new press
            bool currentDLTRightState = IsDLTRightPressed;
            if (currentDLTRightState && !previousDLTRightState)
            {
                gameView.DLTIntegration.HandleButtonPress(false);
            }
            previousDLTRightState = currentDLTRightState;
        }
        
        /// <summary>Handle azimuth pointer movement via Q/A keys</summary>
        private void UpdateAzimuthPointer(double deltaTime)
        {
            if (!gameView.IsAzimuthVisible) return;
            
            // Only allow azimuth movement via azimuth pointer keys: Q=up, A=down
            if (!IsAzimuthUpPressed && !IsAzimuthDownPressed) return;
            
            // AZIMUTH_MOVE_SPEED: 420 pixels per second with deltaTime
            var moveDistance = AZIMUTH_MOVE_SPEED * deltaTime;
            
            // Get current position with proper initialization
            var currentTop = Microsoft.UI.Xaml.Controls.Canvas.GetTop(gameView.AzimuthPointerBorder);
            if (double.IsNaN(currentTop))
            {
                // Initialize to aligned with 0 label position
                var zeroLabelTop = Microsoft.UI.Xaml.Controls.Canvas.GetTop(gameView.PublicAzimuthZeroLabel);
                if (!double.IsNaN(zeroLabelTop))
                {
                    currentTop = zeroLabelTop;
                }
                else
                {
                    currentTop = 500; // Safe middle fallback
                }
            }
            
            var originalTop = currentTop;
            var newTop = currentTop;
            
            // Pointer controls: Q = up, A = down
            if (IsAzimuthUpPressed) // Q key
            {
                newTop -= moveDistance;
                
                // Apply boundary constraints
                var minTop = CalculateAzimuthTopBoundary();
                if (newTop < minTop) 
                {
                    newTop = minTop;
                    // Azimuth hit top boundary
                }
            }
            if (IsAzimuthDownPressed) // A key
            {
                newTop += moveDistance;
                
                // Apply boundary constraints
                var maxTop = CalculateAzimuthBottomBoundary();
                if (newTop > maxTop) 
                {
                    newTop = maxTop;
                    // Azimuth hit bottom boundary
                }
            }
            
            if (Math.Abs(newTop - originalTop) > 0.1)
            {
                // Azimuth pointer moved
                Microsoft.UI.Xaml.Controls.Canvas.SetTop(gameView.AzimuthPointerBorder, newTop);
            }
        }
        
        /// <summary>Calculate azimuth pointer top boundary (53px threshold)</summary>
        private double CalculateAzimuthTopBoundary()
        {
            // 50 px top border plus a 3 px gap gives 53.
            return TOP_BORDER_HEIGHT + 3;
        }
        
        /// <summary>Calculate azimuth pointer bottom boundary (window aware)</summary>
        private double CalculateAzimuthBottomBoundary()
        {
            var pointerHeight = gameView.AzimuthPointerBorder.Height;
            // The pointer's bottom edge may reach the canvas bottom. For example, a 40 px pointer
            // gets a maximum Top of 960.
            return FIXED_HEIGHT - pointerHeight;
        }
        
        /// <summary>Handle main control pointer movement via arrow keys (now inverted)</summary>
        private void UpdateMainPointerKeyboard(double deltaTime)
        {
            if (!IsUpArrowPressed && !IsDownArrowPressed && !IsLeftArrowPressed && !IsRightArrowPressed) return;
            
            var currentPos = gameView.GetMainPointerPosition();
            if (!currentPos.HasValue)
            {
                // GetMainPointerPosition returned null - visibility issue
                return;
            }
            
            // 600 pixels per second with deltaTime
            var moveDistance = MAIN_MOVE_SPEED * deltaTime;
            var newX = currentPos.Value.X;
            var newY = currentPos.Value.Y;
            
            // Fallback when the position is not yet known
            if (double.IsNaN(newX) || double.IsNaN(newY))
            {
                newX = 400;
                newY = 400;
            }
            
            // Vertical arrow keys are inverted
            if (IsUpArrowPressed) 
            {
                // Up adds to Y, which is downward on the canvas. Down subtracts.
                newY += moveDistance;
                // Arrow: UP (inverted)
            }
            if (IsDownArrowPressed) 
            {
                newY -= moveDistance;
                // Arrow: DOWN (inverted)
            }
            if (IsLeftArrowPressed) 
            {
                newX -= moveDistance; // Left -> Left
                // Arrow: LEFT
            }
            if (IsRightArrowPressed) 
            {
                newX += moveDistance; // Right -> Right
                // Arrow: RIGHT
            }
            
            // Apply boundary constraints
            var newPosition = ApplyMainPointerBoundaries(newX, newY);
            
            
            if (ShouldUpdatePosition(newPosition))
            {
                gameView.SetMainPointerPosition(newPosition.X, newPosition.Y);
                lastMainPointerPosition = newPosition;
                lastMainPointerUpdate = DateTime.Now;
            }
        }
        
        /// <summary>Handle main control pointer movement via mouse/touch drag</summary>
        private void UpdateMainPointerMouse(double deltaTime)
        {
            if (Math.Abs(mouseVelocity.X) < 0.1 && Math.Abs(mouseVelocity.Y) < 0.1) return;
            
            var currentPos = gameView.GetMainPointerPosition();
            if (!currentPos.HasValue) return;
            
            // Apply velocity-based movement for proper velocity joystick system
            var newX = currentPos.Value.X + (mouseVelocity.X * deltaTime);
            var newY = currentPos.Value.Y + (mouseVelocity.Y * deltaTime);
            
            var newPosition = ApplyMainPointerBoundaries(newX, newY);
            
            if (ShouldUpdatePosition(newPosition))
            {
                // Setting final position via touch/mouse
                gameView.SetMainPointerPosition(newPosition.X, newPosition.Y);
                lastMainPointerPosition = newPosition;
                lastMainPointerUpdate = DateTime.Now;
            }
        }
        
        /// <summary>Apply operational boundaries to main control pointer position (azimuth-aware)</summary>
        private Point ApplyMainPointerBoundaries(double x, double y)
        {
            // Get actual main pointer dimensions (window aware)
            var pointerWidth = gameView.MainControlPointer.Width;
            var pointerHeight = gameView.MainControlPointer.Height;
            
            // Calculate dynamic left boundary based on azimuth visibility
            double minX;
            if (gameView.IsAzimuthVisible)
            {
                // Use the actual AzimuthRightEdgeX set by UpdateLayout
                var azimuthRightEdge = gameView.AzimuthRightEdgeX;
                if (double.IsNaN(azimuthRightEdge) || azimuthRightEdge <= 0)
                {
                    // Fallback to the azimuth area width
                    azimuthRightEdge = AZIMUTH_AREA_WIDTH;
                }
                // Add 8px buffer
                minX = azimuthRightEdge + 8;
            }
            else
            {
                // Azimuth hidden - larger left margin (normal operations mode)
                minX = 25; // Fixed larger margin when azimuth hidden
            }
            
            // RIGHT BOUNDARY: 3px minimum from right border edge (1600 - 47 = 1553)
            var maxX = 1553 - pointerWidth - 3;
            
            // TOP BOUNDARY: 3px below top border
            var minY = TOP_BORDER_HEIGHT + 3;
            
            // BOTTOM BOUNDARY: 3px margin from canvas bottom
            var maxY = FIXED_HEIGHT - pointerHeight - 3;
            
            
            // Additional safety check to prevent invalid boundaries
            if (minX >= maxX)
            {
                minX = Math.Min(minX, maxX - 100); // Emergency fallback
            }
            if (minY >= maxY)
            {
                minY = Math.Min(minY, maxY - 100); // Emergency fallback
            }
            
            // Clamps to the minimum last, so the minimum wins if the bounds ever cross.
            var clampedX = Math.Max(minX, Math.Min(maxX, x));
            var clampedY = Math.Max(minY, Math.Min(maxY, y));
            
            return new Point(clampedX, clampedY);
        }
        
        /// <summary>Determine if position should be updated based on movement thresholds</summary>
        private bool ShouldUpdatePosition(Point newPosition)
        {
            var now = DateTime.Now;
            
            var dx = newPosition.X - lastMainPointerPosition.X;
            var dy = newPosition.Y - lastMainPointerPosition.Y;
            var distance = Math.Sqrt(dx * dx + dy * dy);
            
            var timeSinceUpdate = (now - lastMainPointerUpdate).TotalMilliseconds;
            
            // Always update if significant time has passed (critical for timer keyboard)
            if (timeSinceUpdate > 16) // Faster keyboard response at ~60fps
                return true;
            
            // Check movement threshold
            var movementExceedsThreshold = distance >= MIN_MOVEMENT_DISTANCE;
            var timingAllowsUpdate = timeSinceUpdate >= MAX_UPDATE_FREQUENCY_MS;
            
            return movementExceedsThreshold && timingAllowsUpdate;
        }

        #endregion

        #region Properties
        /// <summary>Check if mouse dragging is currently active</summary>
        public bool IsDragging => isDragging;
        
        /// <summary>Get current mouse velocity for debugging</summary>
        public Point MouseVelocity => mouseVelocity;
        
        /// <summary>Debug boundary information</summary>
        public void DebugBoundaryInfo()
        {
            var currentPos = gameView.GetMainPointerPosition();
            if (!currentPos.HasValue)
            {
                return;
            }
            
            var pointerWidth = gameView.MainControlPointer.Width;
            var pointerHeight = gameView.MainControlPointer.Height;
            if (gameView.IsAzimuthVisible)
            {
                _ = gameView.AzimuthRightEdgeX;
            }
            
            _ = gameView.IsAzimuthVisible;
        }

        /// <summary>Handle controller fuel gauge axis input (replaces polling)</summary>
        public void HandleControllerFuelAxis(float axisValue)
        {
            // Maps a -1..1 axis to -π/2..π/2 radians. For example, 0.5 gives a target of about
            // 0.785. The needle then eases toward it in UpdateGaugeNeedleSmoothing rather than
            // jumping.
            targetFuelAngle = axisValue * (Math.PI / 2); // Map -1..1 to -π/2..π/2
        }
        
        /// <summary>Handle controller power gauge axis input (replaces polling)</summary>
        public void HandleControllerPowerAxis(float axisValue)
        {
            targetPowerAngle = axisValue * (Math.PI / 2); // Map -1..1 to -π/2..π/2
        }
        
        /// <summary>Handle controller button-based gauge input</summary>
        public void HandleControllerFuelButton(bool increase)
        {
            gameView.UpdateFuelGaugeKeyboard(increase);
            // Update our smoothing target to match the new gauge position
            currentFuelAngle = gameView.GetFuelGaugeAngle();
            targetFuelAngle = currentFuelAngle;
        }
        
        /// <summary>Handle controller button-based power gauge input</summary>  
        public void HandleControllerPowerButton(bool increase)
        {
            gameView.UpdatePowerGaugeKeyboard(increase);
            // Update our smoothing target to match the new gauge position
            currentPowerAngle = gameView.GetPowerGaugeAngle();
            targetPowerAngle = currentPowerAngle;
        }
        
        /// <summary>Handle controller clutch reset input - blocked during normal operations</summary>
        public void HandleControllerClutchReset()
        {
            // Only allow clutch reset during emergency mode
            if (!gameView.IsEmergencyActive) return;
            
            gameView.TriggerClutchReset();
        }
        
        /// <summary>Initialize gauge smoothing state to match current gauge positions</summary>
        public void InitializeGaugeSmoothing()
        {
            // Set both current and target to reset position (0 radians = pointing up)
            currentFuelAngle = 0;
            targetFuelAngle = 0;
            currentPowerAngle = 0;
            targetPowerAngle = 0;
        }
        
        /// <summary>Sync gauge smoothing state with actual gauge positions (call after setting gauge angles directly)</summary>
        public void SyncGaugeSmoothing()
        {
            // Read actual gauge positions and match smoothing state to them
            currentFuelAngle = gameView.GetFuelGaugeAngle();
            targetFuelAngle = currentFuelAngle;
            currentPowerAngle = gameView.GetPowerGaugeAngle(); 
            targetPowerAngle = currentPowerAngle;
        }
        #endregion
    }
}
