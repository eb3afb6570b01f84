/*
 * Shows a download failure message with optional retry and cancel actions supplied by the caller.
 * Initialize stores the two callbacks and fills the text blocks. The button click handlers later
 * invoke whichever callback was stored. GetFriendlyErrorMessage is a static helper that maps a raw
 * error string to a user-facing title and explanation by keyword matching, and its result can be
 * passed to Initialize.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;

namespace QuadeLia.Views.Controls
{
    public sealed partial class DownloadErrorView : UserControl
    {
        /// <summary>
        /// Set by Initialize and invoked by the button handlers; either may stay null, and the
        /// matching click then does nothing.
        /// </summary>
        private Action _onRetry;
        private Action _onCancel;

        public DownloadErrorView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Initializes the error view with a message and optional retry action.
        /// </summary>
        public void Initialize(string errorMessage, string detailMessage = null, Action onRetry = null, Action onCancel = null)
        {
            _onRetry = onRetry;
            _onCancel = onCancel;

            // Update visual state
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                // A null or blank message leaves the text block's existing text in place.
                ErrorMessageTextBlock.Text = errorMessage;
            }

            // The detail block is made visible only when non-blank detail text is given.
            if (!string.IsNullOrWhiteSpace(detailMessage))
            {
                DetailMessageTextBlock.Text = detailMessage;
                DetailMessageTextBlock.Visibility = Visibility.Visible;
            }

            // Without a retry callback the retry button is hidden; the cancel button is left as it
            // is whether or not onCancel is given.
            if (onRetry == null)
            {
                RetryButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Gets a humanized error message based on the exception or error string.
        /// </summary>
        public static string GetFriendlyErrorMessage(string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(errorMessage)) return "We encountered an unexpected error. Please try again or check your connection.";

            // Lower-casing once makes every keyword check case-insensitive; the checks are plain
            // substring matches, so "disconnection" also matches "connection".
            string lowerError = errorMessage.ToLowerInvariant();

            // Categories are tested in order and the first match wins, e.g. "Server connection
            // timeout" returns this connection message rather than the service one.
            if (lowerError.Contains("network") || lowerError.Contains("connection") || lowerError.Contains("timeout") || lowerError.Contains("internet"))
            {
                // Each message is a short title, a blank line, then the explanation.
                return "Connection Lost\n\nPlease ensure you're connected to the internet and try again. Your current progress has been saved.";
            }

            if (lowerError.Contains("storage") || lowerError.Contains("space") || lowerError.Contains("disk") || lowerError.Contains("full"))
            {
                return "Storage Space Required\n\nThere isn't enough space on your device to complete the update. Please free up some space and try again.";
            }

            if (lowerError.Contains("permission") || lowerError.Contains("access denied") || lowerError.Contains("unauthorized"))
            {
                return "Security Restriction\n\nWe couldn't access the necessary storage to save the update. Please check your app permissions.";
            }

            if (lowerError.Contains("cancelled") || lowerError.Contains("canceled"))
            {
                return "Download Stopped\n\nThe update was cancelled. You can resume this process at any time from the settings.";
            }

            if (lowerError.Contains("firebase") || lowerError.Contains("server") || lowerError.Contains("service"))
            {
                return "Service Unavailable\n\nOur cloud services are temporarily unavailable. Please try again in a few minutes.";
            }

            // Fallback for any non-blank string that matches none of the keywords above.
            return "Update Interrupted\n\nSomething went wrong during the download. Don't worry, your current data is safe.";
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            _onRetry?.Invoke();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _onCancel?.Invoke();
        }
    }
}
