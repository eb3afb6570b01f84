using System.Diagnostics;

namespace QuadeLia.Services
{
    /// <summary>
    /// TEXT SIZE SETTINGS: Centralized service for synchronizing text size sliders across all connected views.
    /// This service ensures that all views that are connected together share the same text size setting.
    /// </summary>
    public class TextSizeSliderSyncService
    {
        private static TextSizeSliderSyncService? _instance;
        private readonly UserSettingsService _userSettingsService;

        /// <summary>
        /// The lazy ??= is not thread-safe; two threads at first use could each build an instance,
        /// each with its own settings service.
        /// </summary>
        public static TextSizeSliderSyncService Instance => _instance ??= new TextSizeSliderSyncService();

        /// <summary>
        /// Event fired when a connected view's text size slider changes
        /// </summary>
        public event EventHandler<TextSizeChangedEventArgs>? ConnectedViewsTextSizeChanged;

        /// <summary>
        /// Event fired when an independent view's text size slider changes
        /// </summary>
        public event EventHandler<TextSizeChangedEventArgs>? IndependentViewsTextSizeChanged;

        /// <summary>
        /// The connected value is overwritten from saved settings in the constructor; the
        /// independent value stays 100 until an update, because it is never stored here.
        /// </summary>
        private double _connectedViewsTextSize = 100; // Default 100%
        private double _independentViewsTextSize = 100; // Default 100%
        private readonly HashSet<string> _registeredConnectedViews = new();
        private readonly HashSet<string> _registeredIndependentViews = new();

        private TextSizeSliderSyncService()
        {
            _userSettingsService = new UserSettingsService();
            
            // Load the saved text size setting on initialization
            _connectedViewsTextSize = _userSettingsService.LoadGeneralTextSizeSliderValue();
        }

        /// <summary>
        /// Gets the current text size slider value (as percentage)
        /// </summary>
        public double ConnectedViewsTextSize => _connectedViewsTextSize;

        /// <summary>
        /// Updates the text size slider value for all connected views
        /// </summary>
        /// <param name="newSize">New slider size (50-150)</param>
        /// <param name="sourceViewName">Name of the view that triggered the change</param>
        public void UpdateConnectedViewsTextSize(double newSize, string sourceViewName)
        {
            try
            {
                // Clamp value to valid range
                double clampedSize = Math.Clamp(newSize, 50, 150);
                
                // Only update if value actually changed
                if (Math.Abs(_connectedViewsTextSize - clampedSize) < 0.1)
                    return;

                // The field is set before saving and raising the event, so handlers reading
                // ConnectedViewsTextSize see the new value.
                _connectedViewsTextSize = clampedSize;
                
                // Save to centralized storage
                _userSettingsService.SaveGeneralTextSizeSliderValue(_connectedViewsTextSize);
                
                // Notify all listeners
                ConnectedViewsTextSizeChanged?.Invoke(this, new TextSizeChangedEventArgs
                {
                    NewTextSize = _connectedViewsTextSize,
                    SourceViewName = sourceViewName
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[TextSizeSliderSyncService] Error updating text size: {ex.Message}");
            }
        }

        /// <summary>
        /// Registers a view as a connected view (will receive text size updates)
        /// </summary>
        /// <param name="viewName">Name of the view to register</param>
        /// <param name="handler">Handler to call when text size changes</param>
        public void RegisterConnectedView(string viewName, EventHandler<TextSizeChangedEventArgs> handler)
        {
            try
            {
                // The name set only serves diagnostics; registering the same handler twice
                // subscribes it twice, while the name is counted once.
                _registeredConnectedViews.Add(viewName);
                ConnectedViewsTextSizeChanged += handler;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[TextSizeSliderSyncService] Error registering connected view {viewName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Unregisters a view as a connected view
        /// </summary>
        /// <param name="viewName">Name of the view to unregister</param>
        /// <param name="handler">Handler that was registered</param>
        public void UnregisterConnectedView(string viewName, EventHandler<TextSizeChangedEventArgs> handler)
        {
            try
            {
                _registeredConnectedViews.Remove(viewName);
                // Removing a handler that was never added does nothing, and the name is removed
                // even when the handler was not found.
                ConnectedViewsTextSizeChanged -= handler;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[TextSizeSliderSyncService] Error unregistering connected view {viewName}: {ex.Message}");
            }
        }

        #region Independent Views Methods

        /// <summary>
        /// Gets the current text size slider value for independent views (as percentage)
        /// </summary>
        public double IndependentViewsTextSize => _independentViewsTextSize;

        /// <summary>
        /// Updates the text size slider value for all independent views
        /// </summary>
        /// <param name="newSize">New slider size (50-150)</param>
        /// <param name="sourceViewName">Name of the view that triggered the change</param>
        public void UpdateIndependentViewsTextSize(double newSize, string sourceViewName)
        {
            try
            {
                // Clamp value to valid range
                double clampedSize = Math.Clamp(newSize, 50, 150);
                
                // Only update if value actually changed
                if (Math.Abs(_independentViewsTextSize - clampedSize) < 0.1)
                    return;

                // There is no persistence here, so after a restart IndependentViewsTextSize is 100
                // again until a view pushes its own value.
                _independentViewsTextSize = clampedSize;
                
                // INDEPENDENT: Do NOT save to centralized storage for independent views
                // Each view manages its own storage through its individual UserSettingsService instance
                
                // Notify all independent view listeners
                IndependentViewsTextSizeChanged?.Invoke(this, new TextSizeChangedEventArgs
                {
                    NewTextSize = _independentViewsTextSize,
                    SourceViewName = sourceViewName
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[TextSizeSliderSyncService] Error updating independent text size: {ex.Message}");
            }
        }

        /// <summary>
        /// Registers a view as an independent view (will receive text size updates)
        /// </summary>
        /// <param name="viewName">Name of the view to register</param>
        /// <param name="handler">Handler to call when text size changes</param>
        public void RegisterIndependentView(string viewName, EventHandler<TextSizeChangedEventArgs> handler)
        {
            try
            {
                _registeredIndependentViews.Add(viewName);
                IndependentViewsTextSizeChanged += handler;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[TextSizeSliderSyncService] Error registering independent view {viewName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Unregisters a view as an independent view
        /// </summary>
        /// <param name="viewName">Name of the view to unregister</param>
        /// <param name="handler">Handler that was registered</param>
        public void UnregisterIndependentView(string viewName, EventHandler<TextSizeChangedEventArgs> handler)
        {
            try
            {
                _registeredIndependentViews.Remove(viewName);
                IndependentViewsTextSizeChanged -= handler;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[TextSizeSliderSyncService] Error unregistering independent view {viewName}: {ex.Message}");
            }
        }

        #endregion

        #region Diagnostic Methods

        /// <summary>
        /// Gets diagnostic information about registered views (for debugging)
        /// </summary>
        public string GetDiagnosticInfo()
        {
            return $"Connected Views: {_registeredConnectedViews.Count} registered (size: {_connectedViewsTextSize:F1}), " +
                   $"Independent Views: {_registeredIndependentViews.Count} registered (size: {_independentViewsTextSize:F1}). " +
                   $"Connected Views: [{string.Join(", ", _registeredConnectedViews)}], " +
                   $"Independent Views: [{string.Join(", ", _registeredIndependentViews)}]";
        }

        /// <summary>
        /// Resets independent views text size to default (100%) - useful for testing
        /// </summary>
        public void ResetIndependentViewsToDefault()
        {
            // Has no effect when the value is already within 0.1 of 100; otherwise independent
            // listeners get the event with source "System Reset".
            UpdateIndependentViewsTextSize(100, "System Reset");
        }

        #endregion
    }

    /// <summary>
    /// Event arguments for text size change events
    /// </summary>
    public class TextSizeChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The new text size value (as percentage)
        /// </summary>
        public double NewTextSize { get; set; }

        /// <summary>
        /// Name of the view that triggered the change
        /// </summary>
        public string? SourceViewName { get; set; }
    }
}
