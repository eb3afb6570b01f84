using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System.Threading.Tasks;
using QuadeLia.Services;
using QuadeLia.Views.Coaching.PostConsultationBookingView;
using System;

namespace QuadeLia.Views
{
    /// <summary>
    /// Main coaching view containing the CTA and consultation booking
    /// </summary>
    public sealed partial class CoachingView : UserControl
    {
        // The status currently on screen. Stays null while the page-open check is running,
        // which deliberately collapses the CTA until there is a verdict.
        private CoachingAvailabilityStatus? _shownAvailability;

        // Invalidates an in-flight page-open check when a newer one begins (returning to the view
        // while its check is still running, or picking up the push from a booking submit).
        private int _availabilityGeneration;

        public CoachingView()
        {
            InitializeComponent();

            // Event wiring for the consultation form
            ConsultationBookingForm.CancelRequested += ConsultationBookingForm_CancelRequested;
            // Back-to-coaching from the form reuses the cancel handler, so both only run
            // ResetView. Unlike the post-consultation path, they do not call
            // ResetConsultationForm.
            ConsultationBookingForm.BackToCoachingRequested += ConsultationBookingForm_CancelRequested;
            ConsultationBookingForm.PostConsultationRequested += ConsultationBookingForm_PostConsultationRequested;
            ConsultationBookingForm.CoachingPausedAtSubmit += ConsultationBookingForm_CoachingPausedAtSubmit;

            // Event wiring for post consultation view
            PostConsultationView.BackToCoachingRequested += PostConsultationView_BackToCoachingRequested;

            // Unsubscribe on unload so the app-lifetime EntitlementService doesn't keep this view alive.
            EntitlementService.Instance.EntitlementChanged += EntitlementService_EntitlementChanged;
            this.Unloaded += CoachingView_Unloaded;

            // Reflect the gate on first display.
            RefreshEntitlementUi();
        }

        private void CoachingView_Unloaded(object sender, RoutedEventArgs e)
        {
            EntitlementService.Instance.EntitlementChanged -= EntitlementService_EntitlementChanged;
        }

        private void EntitlementService_EntitlementChanged()
        {
            // The entitlement event may be raised off the UI thread. Queuing onto this control's
            // dispatcher keeps the button update on the thread that owns it.
            if (DispatcherQueue is not null)
            {
                DispatcherQueue.TryEnqueue(RefreshEntitlementUi);
            }
            else
            {
                RefreshEntitlementUi();
            }
        }

        private void RefreshEntitlementUi()
        {
            var locked = !EntitlementService.Instance.HasFullAccess;
            // Only the label changes here. The click handler checks entitlement again, so a stale
            // label never opens the form for a locked user.
            ContactLanneviaButton.Content = locked ? "Full Access Required" : "Contact Lannevia";
        }

        /// <summary>
        /// Shows the form / scroll viewer panels based on state.
        /// </summary>
        private void ContactLanneviaButton_Click(object sender, RoutedEventArgs e)
        {
            // Belt and suspenders: the CTA is collapsed whenever coaching is paused or the check
            // hasn't resolved, but never open the form on a status this view doesn't know about.
            if (_shownAvailability is not { IsAvailable: true })
            {
                // Nothing happens while the status is null (check pending) or paused, even if the
                // button is somehow reached.
                return;
            }

            // Coaching is a Full-Access feature: a non-entitled click routes to the upgrade view
            // instead of opening the booking form.
            if (!EntitlementService.Instance.HasFullAccess)
            {
                // Returning right after routing keeps the booking form collapsed, so a locked user
                // never sees its panels.
                EntitlementService.Instance.RouteLockedContentAttempt();
                return;
            }

            ConsultationBookingForm.Visibility = Visibility.Visible;
            CoachingScrollViewer.Visibility = Visibility.Collapsed;
            PostConsultationView.Visibility = Visibility.Collapsed;
        }

        private void ConsultationBookingForm_CancelRequested(object? sender, EventArgs e)
        {
            // Full reset so coming back starts fresh like a first visit.
            ResetView();
        }

        /// <summary>
        /// Handles the PostConsultationRequested event from the booking form.
        /// Switches to Post Consultation view with contact information and study data.
        /// </summary>
        private void ConsultationBookingForm_PostConsultationRequested(object? sender, PostConsultationEventArgs e)
        {
            // Initialize Post Consultation view with data from booking form
            PostConsultationView.InitializeWithData(e.ContactInfo, e.StudyInfo, e.ProgramInfo);

            // Show Post Consultation view
            ShowPostConsultationView();
        }

        /// <summary>
        /// Handles the BackToCoachingRequested event from the Post Consultation view.
        /// Resets the booking form and resets view to first state.
        /// </summary>
        private void PostConsultationView_BackToCoachingRequested(object? sender, EventArgs e)
        {
            // Reset the consultation booking form to first page state
            ResetConsultationForm();

            // Reset view to first state (coaching view)
            ResetView();
        }

        /// <summary>
        /// Shows the post consultation view and hides other views.
        /// </summary>
        private void ShowPostConsultationView()
        {
            // Hide main view
            ConsultationBookingForm.Visibility = Visibility.Collapsed;
            CoachingScrollViewer.Visibility = Visibility.Collapsed;

            // Show Post Consultation view
            PostConsultationView.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Resets the consultation booking form to its initial state.
        /// </summary>
        private void ResetConsultationForm()
        {
            ConsultationBookingForm.ResetToInitialState();
        }

        /// <summary>
        /// Resets the coaching view to its initial state (like first time visiting coaching).
        /// Hides the booking form and shows the main coaching page.
        /// Called by MainWindow when user taps the "Coaching" nav button or when returning
        /// from the Post-Consultation second page.
        /// </summary>
        public void ResetView()
        {
            // The availability check runs right after the page is shown.
            ShowCoachingPage();
            // The task is discarded. Read failures are caught inside, and a superseded result is
            // dropped by the generation check.
            _ = RefreshAvailabilityAsync();
        }

        /// <summary>
        /// Hides the consultation booking form, collapses the post-consultation page and
        /// restores the coaching page (CTA state is applied separately, once a status is known).
        /// </summary>
        private void ShowCoachingPage()
        {
            // This runs on every return to the coaching page, including when a submit reports a
            // pause, before the form is collapsed.
            ConsultationBookingForm.DetachPendingSubmit();
            ConsultationBookingForm.Visibility = Visibility.Collapsed;
            PostConsultationView.Visibility = Visibility.Collapsed;
            // The post-consultation page is collapsed too, so any path back lands on the same
            // single visible panel.
            CoachingScrollViewer.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Evaluates coaching availability for this page visit and applies it. Called from
        /// ResetView. While the check runs, the default coaching page shows with the CTA
        /// collapsed; a check that fails shows the CTA as before; a paused verdict shows the
        /// paused status page.
        /// </summary>
        private async Task RefreshAvailabilityAsync()
        {
            // Taking a new generation before the first await lets any earlier check still running
            // see a mismatch when it resumes and drop its result. Clearing to null hides both the
            // CTA and the status panel and shows the hero subtitle until this check settles.
            var generation = ++_availabilityGeneration;
            ApplyAvailability(null);

            CoachingAvailabilityStatus resolved;
            try
            {
                resolved = await PricingService.Instance.CoachingAvailability.ReadForPageAsync();
            }
            catch (Exception)
            {
                // A failed read counts as available, so a lookup error never hides the CTA. A
                // pause is still caught at submit time through CoachingPausedAtSubmit.
                resolved = CoachingAvailabilityStatus.Available;
            }

            // A newer check (or a push arriving meanwhile) supersedes this one.
            if (generation != _availabilityGeneration)
            {
                return;
            }

            ApplyAvailability(resolved);
        }

        /// <summary>
        /// A booking submit found coaching paused. Take the page off the booking form,
        /// supersede any page-open check still in flight (its result must not overwrite this
        /// status), and apply the paused presentation immediately.
        /// </summary>
        private void ConsultationBookingForm_CoachingPausedAtSubmit(object? sender, CoachingAvailabilityStatus status)
        {
            // This runs without awaiting, so bumping the counter here is enough to make a check
            // started earlier return before it can replace the paused status with a stale one.
            _availabilityGeneration++;
            ShowCoachingPage();
            ApplyAvailability(status);
        }

        /// <summary>
        /// Presents one resolved status: the paused status card (and hero swap) or the CTA.
        /// </summary>
        private void ApplyAvailability(CoachingAvailabilityStatus? status)
        {
            _shownAvailability = status;
            // A null status is neither paused nor available: the subtitle stays, the status panel
            // hides and the CTA stays collapsed, which is the "checking" look.
            var paused = status is { IsAvailable: false };

            // Hero swap: once coaching is paused the hero subtitle gives way to the status panel.
            HeroSubtitleText.Visibility = paused ? Visibility.Collapsed : Visibility.Visible;
            CoachingStatusPanel.Visibility = paused ? Visibility.Visible : Visibility.Collapsed;

            // CTA renders only for a verdict this view knows can be acted on.
            CallToActionCard.Visibility = status is { IsAvailable: true }
                ? Visibility.Visible
                : Visibility.Collapsed;

            if (!paused)
            {
                return;
            }

            // The null-forgiving operator holds because paused is only true when the pattern
            // matched a non-null status.
            CoachingStatusTitleText.Text = status!.Title;
            CoachingStatusMessageText.Text = status.Message;
            // A null ExpectedBackLine clears the text as well as collapsing the line, so no return
            // line from an earlier status lingers if the panel is shown again.
            CoachingStatusReturnText.Text = status.ExpectedBackLine ?? string.Empty;
            CoachingStatusReturnText.Visibility = status.ExpectedBackLine != null
                ? Visibility.Visible
                : Visibility.Collapsed;
            // The screen-reader name is taken from the status rather than the visible title, so
            // the two can differ.
            AutomationProperties.SetName(CoachingStatusTitleText, status.AccessibleName);

            // Bring the status into view at the top of the page; the low-priority retry covers
            // a first request that doesn't take effect in the current frame.
            CoachingScrollViewer.ChangeView(null, 0, null, disableAnimation: true);
            // When the control has no dispatcher, only the immediate scroll request is made and
            // the retry is skipped.
            DispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Low, () =>
                CoachingScrollViewer.ChangeView(null, 0, null, disableAnimation: true));
        }
    }
}
