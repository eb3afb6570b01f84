/*
 * Runs a four-step consultation request form inside one user control. Steps 0 to 2 are input pages
 * and step 3 is the confirmation page. Each page's controls are copied into ContactInfo, StudyInfo
 * and ProgramInfo models when the user moves forward, and on submit the three are merged into a
 * ConsultationBookingData. The single _currentStep index is turned by UpdateUI into page
 * visibility, progress-bar colours and button states. Submitting captures the account, checks
 * coaching availability through CoachingSubmitGate, raises PostConsultationRequested, and then
 * sends the booking email on a background task whose outcome appears later as a dialog. Every
 * navigation path calls DetachPendingSubmit, so a check still in flight cannot act on a form the
 * user has left.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using QuadeLia.Models;
using QuadeLia.Services;
using Microsoft.UI.Text;
using WinUIColors = Microsoft.UI.Colors;

namespace QuadeLia.Views
{
    public sealed partial class ConsultationBookingView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The three model objects that the Update*FromUI methods fill from the controls.
        /// ResetFormData assigns fresh instances rather than clearing these, so any reference taken
        /// earlier, such as the confirmed objects passed in PostConsultationEventArgs, keeps its
        /// old values.
        /// </summary>
        private ContactInfo _contactInfo = new ContactInfo();
        private StudyInfo _studyInfo = new StudyInfo();
        private ProgramInfo _programInfo = new ProgramInfo();
        
        // Raised with the confirmed contact, study and program info after a successful submit
        public event EventHandler<PostConsultationEventArgs> PostConsultationRequested;

        // Raised when coaching turns out to be paused at submit time
        public event EventHandler<CoachingAvailabilityStatus>? CoachingPausedAtSubmit;

        /// <summary>
        /// Raised by the ContactInfo setter and, once a minute, by the time-zone timer for
        /// TimeZones, so bindings set up through DataContext = this re-read those members.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        
        // Dynamic navigation state
        private int _currentStep = 0;
        /// <summary>
        /// UpdateUI compares _currentStep against TotalSteps - 1, which is 3, to recognise the
        /// confirmation page, and UpdateStepProgressBar treats 2 and 3 alike.
        /// </summary>
        private const int TotalSteps = 4; // Steps 0, 1, 2, 3 (Confirmation)
        
        // Refreshes the time zone list every minute
        private Microsoft.UI.Xaml.DispatcherTimer _timeUpdateTimer;
        
        // Guards against double submission
        private bool _isSubmitting = false;
        /// <summary>
        /// Shared by LoadSavedDataAsync, SaveCurrentDataAsync, ClearSavedDataAsync and the
        /// background logging step of a submit.
        /// </summary>
        private readonly ConsultationBookingDataService _dataService = new();
        /// <summary>
        /// Exposed for binding through DataContext. LoadSavedDataAsync also searches this list by
        /// Code to restore a saved country.
        /// </summary>
        public List<CountryCode> Countries { get; } = CountryCode.AllCountries;
        /// <summary>
        /// Built once in the constructor as a flat list in which a header item comes before each
        /// group's zones. TimeZoneComboBox_SelectionChanged refuses header selections, and
        /// SetInitialTimeZoneSelection and LoadSavedDataAsync search only non-header items.
        /// </summary>
        public List<TimeZoneDisplayItem> TimeZones { get; private set; }
        /// <summary>
        /// The setter raises PropertyChanged so bindings follow a replaced instance, as when
        /// ResetFormData assigns a new one. The rest of the code writes fields of the current
        /// instance without any notification.
        /// </summary>
        public ContactInfo ContactInfo
        {
            get => _contactInfo;
            set
            {
                _contactInfo = value;
                OnPropertyChanged(nameof(ContactInfo));
            }
        }

        /// <summary>
        /// Raised after DetachPendingSubmit. BackToCoachingRequested keeps the form data, while
        /// CancelRequested comes only after the form has been reset to step 0.
        /// </summary>
        public event EventHandler? BackToCoachingRequested;
        public event EventHandler? CancelRequested;

        /// <summary>
        /// InitializeTimeZones runs before DataContext is set, so TimeZones already exists when
        /// bindings first evaluate. Everything that touches named controls waits for the Loaded
        /// event.
        /// </summary>
        public ConsultationBookingView()
        {
            InitializeComponent();
            InitializeTimeZones();
            DataContext = this; // Set DataContext for data binding
            
            // Initialize after the control is loaded to ensure XAML is available
            Loaded += OnControlLoaded;
        }

        /// <summary>
        /// One gate is shared by every submit of this view. Each submit calls Begin for a
        /// generation value and passes it to CheckAsync, and DetachPendingSubmit calls Detach when
        /// the user leaves while a check is outstanding.
        /// </summary>
        private readonly CoachingSubmitGate _submitGate = new CoachingSubmitGate();
        /// <summary>
        /// True only around the awaited CheckAsync call in SubmitButton_Click, so
        /// DetachPendingSubmit does nothing when no availability check is running.
        /// </summary>
        private bool _availabilityCheckPending;

        /// <summary>
        /// Called when the form is navigated away from (back to coaching,
        /// cancel, step navigation, or reset). 
        /// </summary>
        public void DetachPendingSubmit() { if (_availabilityCheckPending) _submitGate.Detach(); }

        /// <summary>
        /// Whether this control and all its ancestors are visible and it has a XamlRoot,
        /// i.e. is actually on screen and can host a ContentDialog.
        /// </summary>
        private bool IsShowingOnScreen()
        {
            // Climbs from this control through VisualTreeHelper.GetParent. Any UIElement on the
            // way whose Visibility is not Visible, such as a collapsed host, makes the answer
            // false. Only when the whole chain is visible does the XamlRoot check decide.
            // SubmitButton_Click passes this method as a callback to the gate.
            for (var current = (DependencyObject?)this; current != null; current = VisualTreeHelper.GetParent(current))
                if (current is UIElement el && el.Visibility != Visibility.Visible) return false;
            return XamlRoot != null;
        }

        /// <summary>
        /// Public entry point that returns the form to step 0 with empty data. It detaches first so
        /// that a pending check cannot navigate after the reset.
        /// </summary>
        public void ResetToInitialState()
        {
            // Navigating away from this form ends its in-flight submit.
            DetachPendingSubmit();
            ResetFormData();
            _currentStep = 0;
            UpdateUI();
        }

        /// <summary>
        /// Unsubscribes before doing anything else, so a later Loaded event, for example when the
        /// control is re-added to the tree, does not rerun setup and attach every handler a second
        /// time. The price load is fire-and-forget and logs its own failures.
        /// </summary>
        private void OnControlLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnControlLoaded;
            InitializeForm();
            InitializeTimeUpdateTimer();
            UpdateUI();
            _ = LoadPriceAsync();
        }

        /// <summary>
        /// Pre-fills the contact email from the authenticated user's account email. Only fires when
        /// the field is empty, so it never overwrites something the customer already typed. If they're
        /// not logged in (or have no email on file) the field stays blank.
        /// </summary>
        private void PrefillEmailFromAuthenticatedSession()
        {
            // Any exception from the auth service or the text box is swallowed here, so opening
            // the form never fails because of the pre-fill.
            try
            {
                if (EmailTextBox == null) return;
                if (!string.IsNullOrWhiteSpace(EmailTextBox.Text)) return;

                // A null CurrentEmail becomes an empty string and leads to the early return on the
                // next line.
                var email = (AuthService.Instance.CurrentEmail ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(email)) return;

                // Assigning .Text fires TextChanged, which keeps _contactInfo.Email in sync too.
                EmailTextBox.Text = email;
                // Setting the model directly means it holds the email without depending on when
                // TextChanged is raised.
                _contactInfo.Email = email;
            }
            catch (Exception)
            {
                // Never block opening the form over a cosmetic pre-fill.
            }
        }

        /// <summary>
        /// Called once from OnControlLoaded. It wires code-behind handlers, builds the dynamic
        /// controls and applies defaults. The branch SelectionChanged handler is hooked before
        /// InitializeProgramInfoControls sets SelectedIndex, so that assignment can also run the
        /// handler, which refills programs and jobs for the same first branch.
        /// </summary>
        private void InitializeForm()
        {
            // Initialize toggle events
            if (HasTestDateCheckBox != null)
            {
                // Checked and Unchecked share one handler, which reads IsChecked to decide whether
                // the date picker is shown.
                HasTestDateCheckBox.Checked += HasTestDateCheckBox_CheckedChanged;
                HasTestDateCheckBox.Unchecked += HasTestDateCheckBox_CheckedChanged;
            }
            
            // Initialize branch and program controls
            if (DesiredBranchComboBox != null)
            {
                // Changing the desired branch refills the entrance-program and job lists for that
                // branch.
                DesiredBranchComboBox.SelectionChanged += DesiredBranchComboBox_SelectionChanged;
            }
            if (DesiredJobComboBox != null)
            {
                // Changing the desired job shows or hides OtherJobTextBox.
                DesiredJobComboBox.SelectionChanged += DesiredJobComboBox_SelectionChanged;
            }
            
            // Initialize email events
            if (EmailTextBox != null)
            {
                // Keeps _contactInfo.Email in step with each keystroke and shows or hides
                // EmailErrorText as the user types.
                EmailTextBox.TextChanged += EmailTextBox_TextChanged;
            }
            
            // Initialize product checkboxes
            InitializeProductCheckboxes();
            
            // Initialize program info controls
            InitializeProgramInfoControls();
            
            // Set initial timezone selection
            SetInitialTimeZoneSelection();
            
            // Initialize test scores for default 0 attempts
            if (Attempts0Radio != null) Attempts0Radio.Checked += PreviousAttemptsRadio_Checked;
            // PreviousAttemptsRadio_Checked parses each radio's Content as an integer, so a
            // radio's label must be a plain number for its count to take effect.
            if (Attempts1Radio != null) Attempts1Radio.Checked += PreviousAttemptsRadio_Checked;
            if (Attempts2Radio != null) Attempts2Radio.Checked += PreviousAttemptsRadio_Checked;
            
            // Set default and initialize test scores
            _studyInfo.PreviousAttempts = 0;
            // With 0 attempts this only clears TestScoresContainer. If the container is not ready
            // yet, UpdateTestScoreFields retries itself on the dispatcher.
            UpdateTestScoreFields(0);

            // Pre-fill the email field from the authenticated account, if there is one.
            PrefillEmailFromAuthenticatedSession();
        }

        /// <summary>
        /// Rebuilds one CheckBox per product name. Each box's Checked and Unchecked lambdas add or
        /// remove its name in the CurrentProducts of whatever _studyInfo is current when they fire.
        /// UpdateStudyInfoFromUI later rebuilds that list from IsChecked anyway, so the lambdas
        /// only keep it current between validations.
        /// </summary>
        private void InitializeProductCheckboxes()
        {
            var productOptions = new List<string>
            {
                "ASTB Prep App",
                "Barrons ASTB Study Guide",
                "Mometrix ASTB Study Guide",
                "Trivium ASTB Study Guide",
                "McGraw-Hill ASTB Study Guide",
                "Airwarriors",
                "OAR Tutoring",
                "ASTB Tutoring",
                "Petersons Test Prep",
                "Jahtzens Simulator"
            };

            // With no panel, no boxes are built and CurrentProducts stays empty.
            if (ProductsStackPanel == null) return;
            
            // Clearing first lets ResetFormData call this again without duplicating the boxes.
            ProductsStackPanel.Children.Clear();
            
            foreach (var product in productOptions)
            {
                var checkBox = new CheckBox
                {
                    Content = product,
                    Margin = new Thickness(0, 5, 0, 5)
                };

                // product is the foreach iteration variable, and C# gives each iteration its own
                // copy, so each lambda adds its own product name.
                checkBox.Checked += (s, e) => 
                {
                    _studyInfo.CurrentProducts.Add(product);
                };

                checkBox.Unchecked += (s, e) => 
                {
                    _studyInfo.CurrentProducts.Remove(product);
                };

                ProductsStackPanel.Children.Add(checkBox);
            }
        }

        /// <summary>
        /// The desired-branch list is limited to three branches. The current-branch list holds
        /// every MilitaryBranch value except None. Both lists start at index 0, and the program and
        /// job lists are then filled for the first desired branch.
        /// </summary>
        private void InitializeProgramInfoControls()
        {
            // Initialize military branch combo boxes
            var branches = new[]
            {
                MilitaryBranch.Navy,
                MilitaryBranch.Marines,
                MilitaryBranch.CoastGuard
            };

            if (DesiredBranchComboBox != null)
            {
                // The combo items are display-name strings. UpdateProgramInfoFromUI maps them back
                // to enum values through the reverse-lookup dictionaries.
                DesiredBranchComboBox.ItemsSource = branches.Select(b => b.GetDisplayName()).ToList();
                DesiredBranchComboBox.SelectedIndex = 0;
            }
            
            if (CurrentBranchComboBox != null)
            {
                // Leaving out None means a non-civilian user always has a real branch offered,
                // with the first one preselected.
                CurrentBranchComboBox.ItemsSource = Enum.GetValues(typeof(MilitaryBranch)).Cast<MilitaryBranch>()
                    .Where(b => b != MilitaryBranch.None)
                    .Select(b => b.GetDisplayName())
                    .ToList();
                CurrentBranchComboBox.SelectedIndex = 0;
            }

            UpdateAvailablePrograms(branches.First());
            UpdateAvailableJobs(branches.First());
        }

        /// <summary>
        /// The single place that turns _currentStep into screen state; it is called after every
        /// step change and every reset. At step 0 the contact page is visible, Previous is hidden
        /// and Next reads "Next →". At step 2 Next reads "Review &amp; Confirm ✓". At step 3 the
        /// confirmation page shows in a white, borderless container and Previous and Next are both
        /// hidden.
        /// </summary>
        private void UpdateUI()
        {
            // Scroll to top when UI updates
            if (MainScrollViewer != null)
            {
                // Moves each newly shown page to its top, instead of keeping the previous page's
                // scroll offset.
                MainScrollViewer.ScrollToVerticalOffset(0);
            }
            
            // Update step visibility based on current step
            if (ContactInfoStep != null)
                ContactInfoStep.Visibility = _currentStep == 0 ? Visibility.Visible : Visibility.Collapsed;
            
            if (StudyMaterialsStep != null)
                StudyMaterialsStep.Visibility = _currentStep == 1 ? Visibility.Visible : Visibility.Collapsed;
            
            if (ProgramInfoStep != null)
                ProgramInfoStep.Visibility = _currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;
            
            if (ConfirmationStep != null)
                ConfirmationStep.Visibility = _currentStep == 3 ? Visibility.Visible : Visibility.Collapsed;

            // Update container background and border based on current step
            if (MainContentBorder != null)
            {
                // The confirmation page drops the panel styling so it looks like a plain page
                // rather than a form card.
                if (_currentStep == 3) // Confirmation page
                {
                    MainContentBorder.Background = new SolidColorBrush(WinUIColors.White);
                    MainContentBorder.BorderThickness = new Thickness(0);
                    MainContentBorder.CornerRadius = new CornerRadius(0);
                }
                else // Other steps use #F9F9F9 with border and corner radius
                {
                    MainContentBorder.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 249, 249, 249));
                    MainContentBorder.BorderThickness = new Thickness(1);
                    MainContentBorder.CornerRadius = new CornerRadius(12);
                }
            }

            // Update progress bar
            UpdateStepProgressBar();

            // Update navigation buttons
            bool isFinalStep = _currentStep == TotalSteps - 1;
            
            // Visible only on steps 1 and 2: hidden on the first page and on the confirmation
            // page.
            if (PreviousButton != null)
                PreviousButton.Visibility = (_currentStep > 0 && !isFinalStep) ? Visibility.Visible : Visibility.Collapsed;
            
            // Visible on steps 0, 1 and 2. Moving from step 2 to 3 goes through NextButton_Click,
            // which validates the program page.
            if (NextButton != null)
                NextButton.Visibility = (_currentStep < TotalSteps - 1 && !isFinalStep) ? Visibility.Visible : Visibility.Collapsed;
            
            if (SubmitButton != null)
                SubmitButton.Visibility = (_currentStep == TotalSteps - 1 && !isFinalStep) ? Visibility.Visible : Visibility.Collapsed;
            
            // Update Next button for the final form step to show "Review & Confirm"
            if (NextButton != null)
            {
                // Step 2 is the last input page, so its Next button gets a longer label and a
                // wider button.
                if (_currentStep == 2) // Before confirmation step
                {
                    NextButton.Content = "Review & Confirm ✓";
                    NextButton.Width = 180;
                }
                else
                {
                    NextButton.Content = "Next →";
                    NextButton.Width = 120;
                }
            }
        }

        /// <summary>
        /// Three bars cover four steps, and step 3 shares the third bar with step 2 through the
        /// &gt;= 2 test. All bars are reset to LightGray first so exactly one is highlighted. For
        /// example, at step 1 Step2Bar gets the DodgerBlue brush and the other two stay LightGray.
        /// </summary>
        private void UpdateStepProgressBar()
        {
            // If any bar is missing, the method returns before changing any colour.
            if (Step1Bar == null || Step2Bar == null || Step3Bar == null) return;

            // Reset all bars to default color
            var darkGrayBrush = new SolidColorBrush(WinUIColors.DodgerBlue);
            var lightGrayBrush = new SolidColorBrush(WinUIColors.LightGray);

            Step1Bar.Background = lightGrayBrush;
            Step2Bar.Background = lightGrayBrush;
            Step3Bar.Background = lightGrayBrush;

            // Highlight bars based on current step
            if (_currentStep == 0) // Contact Info
                Step1Bar.Background = darkGrayBrush;
            else if (_currentStep == 1) // Study Materials
                Step2Bar.Background = darkGrayBrush;
            else if (_currentStep >= 2) // Program Info and Confirmation
                Step3Bar.Background = darkGrayBrush;
        }

        /// <summary>
        /// Builds the list of labels for the toggles that are on, in a fixed order. A missing
        /// toggle counts as off through ?. with == true. SetTimePreferencesFromList matches these
        /// exact strings when restoring saved data, so both places must change together.
        /// </summary>
        private List<string> GetSelectedAvailabilityTimes()
        {
            var selectedTimes = new List<string>();

            if (EarlyMorningToggle?.IsOn == true)
                selectedTimes.Add("Early Morning (5AM-9AM)");
            if (MorningToggle?.IsOn == true)
                selectedTimes.Add("Morning (9AM-12PM)");
            if (AfternoonToggle?.IsOn == true)
                selectedTimes.Add("Afternoon (12PM-5PM)");
            if (EveningToggle?.IsOn == true)
                selectedTimes.Add("Evening (5PM-9PM)");
            if (LateEveningToggle?.IsOn == true)
                selectedTimes.Add("Late Evening (9PM-12AM)");

            return selectedTimes;
        }

        /// <summary>
        /// Returns "Weekdays Only" when no radio is checked. SetWeeklyAvailabilityFromString uses
        /// the same three strings.
        /// </summary>
        private string GetSelectedWeeklyAvailability()
        {
            if (WeekdaysOnlyRadio?.IsChecked == true)
                return "Weekdays Only";
            if (WeekendsOnlyRadio?.IsChecked == true)
                return "Weekends Only";
            if (BothWeekdaysAndWeekendsRadio?.IsChecked == true)
                return "Both Weekdays and Weekends";
            
            return "Weekdays Only"; // Default
        }

        /// <summary>
        /// Each validator also copies its page's controls into the model, so passing validation is
        /// what keeps the models current as the user moves forward. Step 3 falls to the default and
        /// always passes.
        /// </summary>
        private bool ValidateCurrentStep()
        {
            switch (_currentStep)
            {
                case 0:
                    return ValidateContactInfo();
                case 1:
                    return ValidateStudyInfo();
                case 2:
                    return ValidateProgramInfo();
                default:
                    return true;
            }
        }

        /// <summary>
        /// Collects every problem before showing a single dialog. For example, an empty name, an
        /// invalid email and no time toggles give three lines in the dialog, and EmailErrorText is
        /// shown.
        /// </summary>
        private bool ValidateContactInfo()
        {
            // The model is refreshed first so the checks see what is on screen now.
            UpdateContactInfoFromUI();

            var missingFields = new List<string>();

            if (string.IsNullOrWhiteSpace(ContactInfo.Name))
                missingFields.Add("Full Name is required");
            // UpdateContactInfoFromUI updates Phone.Number only when a country is selected. With
            // no country, this checks whatever the number held before the call.
            if (string.IsNullOrWhiteSpace(ContactInfo.Phone.Number))
                missingFields.Add("Phone Number is required");
            if (string.IsNullOrWhiteSpace(ContactInfo.Email))
                missingFields.Add("Email Address is required");
            else if (!ContactInfo.IsEmailValid)
            {
                missingFields.Add("Please enter a valid email address");
                if (EmailErrorText != null) EmailErrorText.Visibility = Visibility.Visible;
            }
            else
            {
                if (EmailErrorText != null) EmailErrorText.Visibility = Visibility.Collapsed;
            }
            
            // Check if at least one time preference is selected
            if (!GetSelectedAvailabilityTimes().Any())
                missingFields.Add("Please select at least one time preference");

            // The dialog is not awaited. The method returns false at once and NextButton_Click
            // leaves the step unchanged.
            if (missingFields.Any())
            {
                ShowValidationDialog("Missing Required Information", 
                    "Please fill in the following required fields:\n" + string.Join("\n", missingFields));
                return false;
            }
            return true;
        }

        /// <summary>
        /// The study page has no required fields; this only copies its controls into _studyInfo.
        /// </summary>
        private bool ValidateStudyInfo()
        {
            UpdateStudyInfoFromUI();
            return true;
        }

        /// <summary>
        /// Trims name and email and turns a null Text into an empty string. The phone is copied
        /// only together with a selected country, and the time zone only when a TimeZoneDisplayItem
        /// is selected, so otherwise those keep their previous values.
        /// </summary>
        private void UpdateContactInfoFromUI()
        {
            ContactInfo.Name = NameTextBox.Text?.Trim() ?? "";
            ContactInfo.Email = EmailTextBox.Text?.Trim() ?? "";
            
            if (PhoneTextBox != null)
            {
                var countryCode = CountryCodeComboBox?.SelectedItem as CountryCode;
                if (countryCode != null)
                {
                    ContactInfo.Phone.Country = countryCode;
                    ContactInfo.Phone.Number = PhoneTextBox.Text?.Trim() ?? "";
                }
            }
            
            var timeZoneDisplayItem = TimeZoneComboBox?.SelectedItem as TimeZoneDisplayItem;
            if (timeZoneDisplayItem != null)
            {
                ContactInfo.SelectedTimeZone = timeZoneDisplayItem.TimeZone;
            }
            
            // Replaces the whole TimePreferences list each call, so a toggle turned off is
            // dropped.
            ContactInfo.Availability.TimePreferences = GetSelectedAvailabilityTimes();
            ContactInfo.Availability.AdditionalInfo = AdditionalSchedulingNotesTextBox?.Text?.Trim() ?? "";
        }

        /// <summary>
        /// The test date is kept only when the checkbox is checked and a date is picked; otherwise
        /// it is cleared to null. PreviousAttempts stays as it was if no attempts radio is checked.
        /// The product list is rebuilt from the checkboxes' IsChecked states.
        /// </summary>
        private void UpdateStudyInfoFromUI()
        {
            _studyInfo.CurrentMaterials = OtherMaterialsTextBox.Text ?? "";
            
            _studyInfo.HasTestDate = HasTestDateCheckBox.IsChecked == true;
            if (_studyInfo.HasTestDate && TestDatePicker.SelectedDate.HasValue)
            {
                // SelectedDate is a DateTimeOffset?; .DateTime takes the date and time without the
                // offset.
                _studyInfo.AnticipatedTestDate = TestDatePicker.SelectedDate.Value.DateTime;
            }
            else
            {
                _studyInfo.AnticipatedTestDate = null;
            }
            
            if (Attempts0Radio?.IsChecked == true) _studyInfo.PreviousAttempts = 0;
            else if (Attempts1Radio?.IsChecked == true) _studyInfo.PreviousAttempts = 1;
            else if (Attempts2Radio?.IsChecked == true) _studyInfo.PreviousAttempts = 2;
            
            _studyInfo.CurrentProducts.Clear();
            if (ProductsStackPanel?.Children != null)
            {
                foreach (UIElement child in ProductsStackPanel.Children)
                {
                    if (child is CheckBox checkBox && checkBox.IsChecked == true)
                    {
                        _studyInfo.CurrentProducts.Add(checkBox.Content?.ToString() ?? "");
                    }
                }
            }
            
            // Runs last, after PreviousAttempts is set, because CollectTestScoresFromUI loops up
            // to that count.
            CollectTestScoresFromUI();
        }

        /// <summary>
        /// ServiceStatus keeps its previous value if no radio is checked. CurrentBranch is written
        /// only for non-civilians; for civilians, ServiceStatusRadio_Checked is what sets it to
        /// None. A display name that is not in a lookup leaves the matching field unchanged.
        /// </summary>
        private void UpdateProgramInfoFromUI()
        {
            if (CivilianRadio?.IsChecked == true)
                _programInfo.ServiceStatus = ServiceStatus.Civilian;
            else if (ActiveDutyRadio?.IsChecked == true)
                _programInfo.ServiceStatus = ServiceStatus.ActiveDuty;
            else if (GuardRadio?.IsChecked == true)
                _programInfo.ServiceStatus = ServiceStatus.NationalGuard;
            else if (ReserveRadio?.IsChecked == true)
                _programInfo.ServiceStatus = ServiceStatus.Reserve;

            if (_programInfo.ServiceStatus != ServiceStatus.Civilian && CurrentBranchComboBox.SelectedItem is string currentBranchName)
            {
                if (MilitaryBranchReverseLookup.TryGetValue(currentBranchName, out var branch))
                    _programInfo.CurrentBranch = branch;
            }

            if (DesiredBranchComboBox.SelectedItem is string desiredBranchName)
            {
                if (MilitaryBranchReverseLookup.TryGetValue(desiredBranchName, out var branch))
                    _programInfo.DesiredBranch = branch;
            }

            if (EntranceProgramComboBox.SelectedItem is string programName)
            {
                if (EntranceProgramReverseLookup.TryGetValue(programName, out var program))
                    _programInfo.EntranceProgram = program;
            }

            if (DesiredJobComboBox.SelectedItem is string jobName)
            {
                if (MilitaryJobReverseLookup.TryGetValue(jobName, out var job))
                    _programInfo.DesiredJob = job;
            }

            _programInfo.AdditionalNotes = AdditionalNotesTextBox.Text ?? "";
            // The free-text job is kept only when Other is chosen; otherwise it is emptied, so
            // text left in the hidden box is not sent.
            _programInfo.OtherJobSpecification = _programInfo.DesiredJob == MilitaryJob.Other ? OtherJobTextBox.Text.Trim() : "";
        }

        /// <summary>
        /// Two rules: a non-civilian must have a current branch other than None, and choosing Other
        /// needs a non-blank specification. For example, Active Duty with CurrentBranch still None
        /// fails the first rule and produces a one-line dialog.
        /// </summary>
        private bool ValidateProgramInfo()
        {
            UpdateProgramInfoFromUI();
            var missingFields = new List<string>();

            if (_programInfo.ServiceStatus != ServiceStatus.Civilian && _programInfo.CurrentBranch == MilitaryBranch.None)
                missingFields.Add("Please select your current service branch");
            if (_programInfo.DesiredJob == MilitaryJob.Other && string.IsNullOrWhiteSpace(_programInfo.OtherJobSpecification))
                missingFields.Add("Please specify your desired military job");

            if (missingFields.Any())
            {
                // Unlike the contact page, the message has no header line before the listed
                // problems.
                ShowValidationDialog("Missing Required Information", string.Join("\n", missingFields));
                return false;
            }
            return true;
        }

        /// <summary>
        /// async void, so callers cannot await it; the validators return before the user closes the
        /// dialog. It uses this control's XamlRoot to place the dialog.
        /// </summary>
        private async void ShowValidationDialog(string title, string message)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                CloseButtonText = "OK",
                XamlRoot = this.XamlRoot
            };

            await dialog.ShowAsync();
        }

        /// <summary>
        /// Leaves all entered data in place, unlike CancelButton_Click.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            DetachPendingSubmit();
            BackToCoachingRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Resets the data and returns to step 0 before raising CancelRequested, so the form starts
        /// clean if it is shown again.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel an in-flight submit too, so an abandoned submit can't later navigate
            // away from whatever the customer navigates to next.
            DetachPendingSubmit();
            ResetFormData();
            _currentStep = 0;
            UpdateUI();
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Replaces the three models first, then resets each control. Setting a control can fire
        /// its handler (TextChanged, Checked, SelectionChanged), and those handlers then write into
        /// the new instances. It ends by pre-filling the email again.
        /// </summary>
        private void ResetFormData()
        {
            // Assigned through the property so PropertyChanged is raised for the new instance.
            ContactInfo = new ContactInfo();
            _studyInfo = new StudyInfo();
            _programInfo = new ProgramInfo();

            // Contact Info
            NameTextBox.Text = "";
            if (PhoneTextBox != null) PhoneTextBox.Text = "";
            EmailTextBox.Text = "";
            // Selects the first country only when the list has items.
            if (CountryCodeComboBox?.Items.Count > 0)
                CountryCodeComboBox.SelectedIndex = 0;

            // Returns to the machine's local zone. If that zone is not in the list, the previous
            // selection stays.
            SetInitialTimeZoneSelection();
            
            if (WeekdaysOnlyRadio != null) WeekdaysOnlyRadio.IsChecked = true;
            if (WeekendsOnlyRadio != null) WeekendsOnlyRadio.IsChecked = false;
            if (BothWeekdaysAndWeekendsRadio != null) BothWeekdaysAndWeekendsRadio.IsChecked = false;
            
            if (EarlyMorningToggle != null) EarlyMorningToggle.IsOn = false;
            if (MorningToggle != null) MorningToggle.IsOn = false;
            if (AfternoonToggle != null) AfternoonToggle.IsOn = false;
            if (EveningToggle != null) EveningToggle.IsOn = false;
            if (LateEveningToggle != null) LateEveningToggle.IsOn = false;
            
            if (AdditionalSchedulingNotesTextBox != null) AdditionalSchedulingNotesTextBox.Text = "";

            // Study Materials
            if (OtherMaterialsTextBox != null) OtherMaterialsTextBox.Text = "";
            
            // Reset product checkboxes
            if (ProductsStackPanel != null)
            {
                // Rebuilding gives unchecked boxes whose lambdas target the new _studyInfo.
                ProductsStackPanel.Children.Clear();
                InitializeProductCheckboxes();
            }
            
            // Reset test scores section
            if (HasTestDateCheckBox != null) HasTestDateCheckBox.IsChecked = false;
            if (TestDatePicker != null) 
            {
                // Clearing the date means a later re-check does not bring back the old date.
                TestDatePicker.SelectedDate = null;
                TestDatePicker.Visibility = Visibility.Collapsed;
            }
            
            // Reset previous attempts to 0
            if (Attempts0Radio != null) Attempts0Radio.IsChecked = true;
            if (Attempts1Radio != null) Attempts1Radio.IsChecked = false;
            if (Attempts2Radio != null) Attempts2Radio.IsChecked = false;
            // If Attempts0Radio was already checked, setting IsChecked to true raises no Checked
            // event. The new model's count is therefore set explicitly and the score sections are
            // cleared directly below.
            _studyInfo.PreviousAttempts = 0;
            
            if (TestScoresContainer != null)
                TestScoresContainer.Children.Clear();
            
            // Clear existing test scores panel
            if (TestScoresContainer != null)
                TestScoresContainer.Children.Clear();

            // Program Info
            if (CivilianRadio != null) CivilianRadio.IsChecked = true;
            // Only CivilianRadio stays checked. Its Checked handler hides the current-branch panel
            // when it fires.
            if (ActiveDutyRadio != null) ActiveDutyRadio.IsChecked = false;
            if (GuardRadio != null) GuardRadio.IsChecked = false;
            if (ReserveRadio != null) ReserveRadio.IsChecked = false;
            
            // Reset combo boxes
            InitializeProgramInfoControls();
            
            // Reset additional fields
            if (OtherJobTextBox != null) 
            {
                // Hidden to match the job list, which InitializeProgramInfoControls resets to the
                // first job.
                OtherJobTextBox.Text = "";
                OtherJobTextBox.Visibility = Visibility.Collapsed;
            }
            
            // Cleared last, after the program controls have been rebuilt.
            if (AdditionalNotesTextBox != null) AdditionalNotesTextBox.Text = "";

            // Keep the authenticated account's email pre-filled after a reset.
            PrefillEmailFromAuthenticatedSession();
        }

        /// <summary>
        /// Going back skips validation, so edits on the page being left are not copied into the
        /// model until that page is validated again.
        /// </summary>
        private void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel any in-flight submit so it can't navigate away from here.
            DetachPendingSubmit();
            if (_currentStep > 0)
            {
                _currentStep--;
                UpdateUI();
            }
        }

        /// <summary>
        /// Advances only when the current page validates; on failure the step stays and the dialog
        /// explains why.
        /// </summary>
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Navigating to the next/previous step abandons any in-flight submit, so it can't
            // yank the user back to the confirmation page when its availability check finishes.
            DetachPendingSubmit();
            if (ValidateCurrentStep())
            {
                _currentStep++;
                UpdateUI();
            }
        }

        /// <summary>
        /// Flow: validate, set the in-progress guard, capture the account, disable the button, copy
        /// every page into the models and build the booking data, check the email service, flatten
        /// into a submission, then await the availability gate. If the booking is not to be sent,
        /// the button is restored and coaching may be reported as paused. Otherwise
        /// PostConsultationRequested may be raised, the button is restored, and logging and the
        /// email run on a thread-pool task.
        /// </summary>
        private async void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            // _isSubmitting blocks a second run while the first is still awaiting.
            if (ValidateCurrentStep() && !_isSubmitting)
            {
                _isSubmitting = true;
                // The original label is restored on the availability paths. RestoreSubmitButton
                // writes the fixed text "Submit Request" instead.
                var originalSubmitContent = (sender as Button)?.Content;

                // Snapshot account identity now, before any await below.
                var bookingAccount = AuthService.Instance.Sessions.Capture();

                if (sender is Button submitButton)
                {
                    submitButton.IsEnabled = false;
                    submitButton.Content = "Processing...";
                }

                try
                {
                    UpdateContactInfoFromUI();
                    UpdateStudyInfoFromUI();
                    UpdateProgramInfoFromUI();

                    var consolidatedData = ConsultationBookingData.FromModels(_contactInfo, _studyInfo, _programInfo);
                    consolidatedData.WeeklyAvailability = GetSelectedWeeklyAvailability();

                    // Checks only that the email service exists. On failure a dialog has already
                    // offered Try Again, and the button is re-enabled here.
                    if (!await ValidateCriticalRequirements())
                    {
                        RestoreSubmitButton(sender);
                        return;
                    }

                    // Capture the customer's confirmed data now, before navigating to
                    // the confirmation page or starting the background email tasks.
                    var confirmedContact = _contactInfo;
                    var confirmedStudy = _studyInfo;
                    var confirmedProgram = _programInfo;
                    // Flattens everything to strings now, so later edits to the models do not
                    // change the email content.
                    var submission = BuildSubmission(consolidatedData, _contactInfo, _studyInfo,
                        _programInfo, bookingAccount);

                    // Check that coaching is currently available before sending the booking.
                    var generation = _submitGate.Begin();
                    // Raised just before the await and cleared just after it, so
                    // DetachPendingSubmit only calls Detach while this check is outstanding.
                    _availabilityCheckPending = true;
                    // IsShowingOnScreen is passed as a delegate rather than a value, so the gate
                    // can evaluate it at the moment it needs to.
                    var result = await _submitGate.CheckAsync(
                        QuadeLia.Services.PricingService.Instance.CoachingAvailability,
                        generation,
                        IsShowingOnScreen);
                    _availabilityCheckPending = false;
                    // Not sending restores the button. CoachingPausedAtSubmit is raised only when
                    // the result asks for the paused page, and it carries result.Status.
                    if (!result.SendBooking)
                    {
                        // Either the user navigated away or coaching is paused:
                        // restore the submit button and let the parent show a paused notice if needed.
                        _isSubmitting = false;
                        if (sender is Button pausedButton)
                        { pausedButton.IsEnabled = true; pausedButton.Content = originalSubmitContent; }
                        if (result.ShowPausedPage)
                            CoachingPausedAtSubmit?.Invoke(this, result.Status);
                        return;
                    }

                    // Navigate to the post-consultation page, then send the booking in the background.
                    if (result.ShowSubmittedScreen)
                    {
                        // Built from the captured objects, so a reset after this point cannot
                        // change what the post-consultation page receives.
                        var postEventArgs = new PostConsultationEventArgs(confirmedContact, confirmedStudy, confirmedProgram);
                        PostConsultationRequested?.Invoke(this, postEventArgs);
                    }

                    // Fire-and-forget: the submit handler returns as soon as this task is queued.
                    // The button is restored so the same view instance can submit again after a reset.
                    _isSubmitting = false;
                    if (sender is Button sentButton)
                    { sentButton.IsEnabled = true; sentButton.Content = originalSubmitContent; }
                    // Runs on the thread pool, so anything that touches the UI must go through
                    // DispatcherQueue, as ShowPostNavigationFeedback does. Logging runs before the
                    // email, and any exception that escapes either step becomes a "Critical error"
                    // notice.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await LogConsultationDataAsync(consolidatedData);
                            await ProcessEmailSubmissionWithFeedback(submission);
                        }
                        catch (Exception ex)
                        {
                            await ShowPostNavigationFeedback(false, $"Critical error: {ex.Message}");
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Re-enables the button, then offers Try Again, which reruns this handler.
                    RestoreSubmitButton(sender);
                    await ShowEmailErrorDialog("Submission Error", 
                        $"An unexpected error occurred: {ex.Message}\n\nWould you like to try again?", true);
                }
            }
        }

        /// <summary>
        /// Shows the date picker only while the checkbox is checked.
        /// </summary>
        private void HasTestDateCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (TestDatePicker != null && HasTestDateCheckBox != null)
            {
                TestDatePicker.Visibility = HasTestDateCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Decides by the sender's Name; any radio other than CivilianRadio shows the
        /// current-branch panel. Choosing civilian resets CurrentBranch to None, so
        /// ValidateProgramInfo's branch rule does not apply and the submission reports None.
        /// </summary>
        private void ServiceStatusRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radioButton)
            {
                bool isCivilian = radioButton.Name == "CivilianRadio";
                
                if (CurrentBranchPanel != null)
                    CurrentBranchPanel.Visibility = isCivilian ? Visibility.Collapsed : Visibility.Visible;
                
                if (isCivilian)
                {
                    _programInfo.CurrentBranch = MilitaryBranch.None;
                }
            }
        }

        /// <summary>
        /// Ignores selections that do not map back to a branch. For example, choosing the Coast
        /// Guard entry refills programs with OCS, CSPI and USCGA and jobs with CoastGuardPilot and
        /// Other.
        /// </summary>
        private void DesiredBranchComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DesiredBranchComboBox.SelectedItem is string displayName &&
                MilitaryBranchReverseLookup.TryGetValue(displayName, out var branch))
            {
                UpdateAvailablePrograms(branch);
                UpdateAvailableJobs(branch);
            }
        }

        /// <summary>
        /// Replaces the list and selects index 0, so an earlier program choice is lost whenever the
        /// branch changes. This is why LoadSavedDataAsync restores the desired service before the
        /// officer program. Any branch not listed gets only OCS.
        /// </summary>
        private void UpdateAvailablePrograms(MilitaryBranch branch)
        {
            if (EntranceProgramComboBox == null) return;

            var programs = branch switch
            {
                MilitaryBranch.Navy => new[] { EntranceProgram.OCS, EntranceProgram.ROTC, EntranceProgram.USNA, EntranceProgram.USMMA },
                MilitaryBranch.Marines => new[] { EntranceProgram.OCS, EntranceProgram.ROTC, EntranceProgram.PLC, EntranceProgram.USNA, EntranceProgram.USMMA },
                MilitaryBranch.CoastGuard => new[] { EntranceProgram.OCS, EntranceProgram.CSPI, EntranceProgram.USCGA },
                _ => new[] { EntranceProgram.OCS }
            };

            EntranceProgramComboBox.ItemsSource = programs.Select(p => p.GetDisplayName()).ToList();
            EntranceProgramComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Every branch's list ends with Other, so OtherJobTextBox can appear whichever branch is
        /// chosen.
        /// </summary>
        private void UpdateAvailableJobs(MilitaryBranch branch)
        {
            if (DesiredJobComboBox == null) return;

            var jobs = branch switch
            {
                MilitaryBranch.Navy => new[] { MilitaryJob.NavalAviator, MilitaryJob.NavalFlightOfficer, MilitaryJob.SurfaceWarfare, MilitaryJob.SubmarineOfficer, MilitaryJob.Other },
                MilitaryBranch.Marines => new[] { MilitaryJob.MarinePilot, MilitaryJob.Other },
                MilitaryBranch.CoastGuard => new[] { MilitaryJob.CoastGuardPilot, MilitaryJob.Other },
                _ => new[] { MilitaryJob.Other }
            };

            DesiredJobComboBox.ItemsSource = jobs.Select(j => j.GetDisplayName()).ToList();
            // Setting SelectedIndex raises DesiredJobComboBox_SelectionChanged, which updates
            // OtherJobTextBox visibility for the new first job.
            DesiredJobComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Compares the selected display string with Other's display name. A null selection also
        /// hides the box.
        /// </summary>
        private void DesiredJobComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (OtherJobTextBox == null) return;
            
            var selectedItem = DesiredJobComboBox?.SelectedItem as string;
            if (selectedItem != null)
            {
                bool showOtherField = selectedItem == MilitaryJob.Other.GetDisplayName();
                OtherJobTextBox.Visibility = showOtherField ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                OtherJobTextBox.Visibility = Visibility.Collapsed;
            }
        }

        // Corresponding lookup dictionaries for mapping display names back to enums
        private static readonly Dictionary<string, MilitaryBranch> MilitaryBranchReverseLookup =
            Enum.GetValues<MilitaryBranch>().ToDictionary(e => e.GetDisplayName(), e => e);

        /// <summary>
        /// Built once per type by mapping each enum value's display name back to the value.
        /// ToDictionary throws on a repeated key, so two values sharing a display name would make
        /// the type fail to initialise.
        /// </summary>
        private static readonly Dictionary<string, EntranceProgram> EntranceProgramReverseLookup =
            Enum.GetValues<EntranceProgram>().ToDictionary(e => e.GetDisplayName(), e => e);

        private static readonly Dictionary<string, MilitaryJob> MilitaryJobReverseLookup =
            Enum.GetValues<MilitaryJob>().ToDictionary(e => e.GetDisplayName(), e => e);


        /// <summary>
        /// Stores the untrimmed text. The error text appears only for a non-empty, invalid address,
        /// so an empty field shows no error while typing; ValidateContactInfo reports it when the
        /// user presses Next.
        /// </summary>
        private void EmailTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (EmailTextBox != null)
            {
                _contactInfo.Email = EmailTextBox.Text;
            }
            if (EmailErrorText != null)
            {
                if (!string.IsNullOrWhiteSpace(_contactInfo.Email) && !_contactInfo.IsEmailValid)
                {
                    EmailErrorText.Visibility = Visibility.Visible;
                }
                else
                {
                    EmailErrorText.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// When a header is picked, the previous item from RemovedItems is selected again. That
        /// re-enters this handler with a real zone, which then updates the model. If there was no
        /// previous item, the header stays selected and the model keeps its old zone.
        /// </summary>
        private void TimeZoneComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TimeZoneComboBox.SelectedItem is TimeZoneDisplayItem item)
            {
                if (item.IsHeader && e.RemovedItems.Count > 0)
                {
                    TimeZoneComboBox.SelectedItem = e.RemovedItems[0];
                    return;
                }
                
                if (!item.IsHeader)
                {
                    ContactInfo.SelectedTimeZone = item.TimeZone;
                }
            }
        }

        /// <summary>
        /// For example, a radio whose Content is "2" sets PreviousAttempts to 2 and builds two
        /// score sections. Content that does not parse as an integer changes nothing.
        /// </summary>
        private void PreviousAttemptsRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radio)
            {
                if (int.TryParse(radio.Content?.ToString(), out var attempts))
                {
                    _studyInfo.PreviousAttempts = attempts;
                    UpdateTestScoreFields(attempts);
                }
            }
        }

        /// <summary>
        /// Clears the container and then builds one section per attempt, so changing the count
        /// discards any scores already entered. If the container is not ready yet, the call is
        /// queued on the dispatcher; with no DispatcherQueue, nothing happens.
        /// </summary>
        private void UpdateTestScoreFields(int attempts)
        {
            if (TestScoresContainer == null)
            {
                // Retry on the dispatcher if components aren't ready yet
                DispatcherQueue?.TryEnqueue(() => UpdateTestScoreFields(attempts));
                return;
            }

            TestScoresContainer.Children.Clear();

            for (int i = 0; i < attempts; i++)
            {
                CreateTestScoreSection(i + 1);
            }
        }

        /// <summary>
        /// The control names carry the attempt number. For attempt 2 they are TestDate2, OAR2,
        /// AQR2, PFAR2 and FOFAR2, which are the names CollectTestScoresFromUI looks for.
        /// </summary>
        private void CreateTestScoreSection(int attemptNumber)
        {
            if (TestScoresContainer == null) return;
            
            var border = new Border
            {
                Background = new SolidColorBrush(WinUIColors.LightGray) { Opacity = 0.1 },
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(15),
                Margin = new Thickness(0, 10, 0, 0)
            };

            var stackPanel = new StackPanel { Spacing = 12 };

            stackPanel.Children.Add(new TextBlock 
            { 
                Text = $"Attempt #{attemptNumber}", 
                FontSize = 16, 
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            });

            stackPanel.Children.Add(CreateLabeledDatePicker($"TestDate{attemptNumber}", "Test Date"));

            // The OAR range 20 to 80 gives 61 items; each 1 to 9 range gives 9.
            stackPanel.Children.Add(CreateScoreComboBox($"OAR{attemptNumber}", 20, 80, "OAR Score (20-80)"));
            stackPanel.Children.Add(CreateScoreComboBox($"AQR{attemptNumber}", 1, 9, "AQR (1-9)"));
            stackPanel.Children.Add(CreateScoreComboBox($"PFAR{attemptNumber}", 1, 9, "PFAR (1-9)"));
            stackPanel.Children.Add(CreateScoreComboBox($"FOFAR{attemptNumber}", 1, 9, "FOFAR (1-9)"));

            border.Child = stackPanel;
            TestScoresContainer.Children.Add(border);
        }

        /// <summary>
        /// Each item carries its number as an int in Tag, so ReadComboInt can take it without
        /// parsing. Index 0 is preselected, so an untouched combo reports its minimum value.
        /// </summary>
        private FrameworkElement CreateScoreComboBox(string name, int minValue, int maxValue, string label)
        {
            var grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var labelText = new TextBlock 
            { 
                Text = label,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(labelText, 0);
            grid.Children.Add(labelText);

            var comboBox = new ComboBox
            {
                Name = name,
                Width = 120,
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            for (int i = minValue; i <= maxValue; i++)
            {
                comboBox.Items.Add(new ComboBoxItem { Content = i.ToString(), Tag = i });
            }
            comboBox.SelectedIndex = 0;

            Grid.SetColumn(comboBox, 1);
            grid.Children.Add(comboBox);

            return grid;
        }

        /// <summary>
        /// The picker starts at today's date, so an untouched attempt reports today.
        /// </summary>
        private FrameworkElement CreateLabeledDatePicker(string name, string label)
        {
            var grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var labelText = new TextBlock 
            { 
                Text = label,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(labelText, 0);
            grid.Children.Add(labelText);

            var datePicker = new DatePicker
            {
                Name = name,
                SelectedDate = DateTime.Today,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            Grid.SetColumn(datePicker, 1);
            grid.Children.Add(datePicker);

            return grid;
        }

        /// <summary>
        /// Depth-first search through the visual tree that returns the first element of type T with
        /// the given Name, or null. It sees only elements already in the visual tree; when nothing
        /// is found, CollectTestScoresFromUI falls back to default values.
        /// </summary>
        private T? FindChildByName<T>(DependencyObject? parent, string childName) where T : FrameworkElement
        {
            if (parent == null) return null;

            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                
                if (child is T frameworkElement && frameworkElement.Name == childName)
                {
                    return frameworkElement;
                }

                var result = FindChildByName<T>(child, childName);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// With 0 attempts, or no container, the result is an empty list. Otherwise it looks up
        /// each attempt's five controls by name, and missing controls give defaults: today, OAR 20
        /// and ASTB values of 1. For example, 2 attempts give entries numbered 1 and 2 read from
        /// TestDate1 through FOFAR2.
        /// </summary>
        private void CollectTestScoresFromUI()
        {
            var testScores = new List<ASTBTestScore>();
            var attempts = _studyInfo.PreviousAttempts;
            
            if (attempts <= 0 || TestScoresContainer?.Children == null)
            {
                _studyInfo.TestScores = testScores;
                return;
            }

            for (int attemptNum = 1; attemptNum <= attempts; attemptNum++)
            {
                var datePicker = FindChildByName<DatePicker>(TestScoresContainer, $"TestDate{attemptNum}");
                var oarCombo = FindChildByName<ComboBox>(TestScoresContainer, $"OAR{attemptNum}");
                var aqrCombo = FindChildByName<ComboBox>(TestScoresContainer, $"AQR{attemptNum}");
                var pfarCombo = FindChildByName<ComboBox>(TestScoresContainer, $"PFAR{attemptNum}");
                var fofarCombo = FindChildByName<ComboBox>(TestScoresContainer, $"FOFAR{attemptNum}");

                var attempt = new ASTBTestScore
                {
                    AttemptNumber = attemptNum,
                    TestDate = datePicker?.SelectedDate?.DateTime ?? DateTime.Today,
                    OAR = new OARScore { Score = ReadComboInt(oarCombo, 20) },
                    ASTB = new ASTBScore
                    {
                        AQR = ReadComboInt(aqrCombo, 1),
                        PFAR = ReadComboInt(pfarCombo, 1),
                        FOFAR = ReadComboInt(fofarCombo, 1)
                    }
                };

                testScores.Add(attempt);
            }

            _studyInfo.TestScores = testScores;
        }

        /// <summary>
        /// Tries, in order, an int Tag, a numeric string Tag and a numeric string Content; with no
        /// selected ComboBoxItem, or none of these, it returns defaultValue.
        /// </summary>
        private int ReadComboInt(ComboBox? combo, int defaultValue)
        {
            if (combo?.SelectedItem is ComboBoxItem item)
            {
                if (item.Tag is int tagInt) return tagInt;
                if (item.Tag is string tagStr && int.TryParse(tagStr, out var s)) return s;
                if (item.Content is string contentStr && int.TryParse(contentStr, out var c)) return c;
            }
            return defaultValue;
        }

        /// <summary>
        /// For each group from TimeZoneDatabase it adds a header item, then that group's zones
        /// sorted by Label. Groups stay in the order the database yields them. For example, a group
        /// holding zones labelled B and A becomes header, A, B.
        /// </summary>
        private void InitializeTimeZones()
        {
            // Populate the grouped timezone list for the combo box
            var groups = new List<TimeZoneDisplayItem>();
            foreach (var group in TimeZoneDatabase.GroupedTimeZones)
            {
                groups.Add(new TimeZoneDisplayItem { IsHeader = true, HeaderText = group.Key });
                foreach (var tz in group.OrderBy(t => t.Label))
                {
                    groups.Add(new TimeZoneDisplayItem { IsHeader = false, TimeZone = tz });
                }
            }
            TimeZones = groups;
        }

        /// <summary>
        /// Matches TimeZoneInfo.Local.Id against each zone's Identifier. With no match, the current
        /// selection is left as it is.
        /// </summary>
        private void SetInitialTimeZoneSelection()
        {
            if (TimeZoneComboBox == null) return;

            var localTimeZoneId = TimeZoneInfo.Local.Id;
            
            var matchingOption = TimeZones?.FirstOrDefault(item => !item.IsHeader && item.TimeZone?.Identifier == localTimeZoneId);
            if (matchingOption != null)
            {
                TimeZoneComboBox.SelectedItem = matchingOption;
            }
        }

        /// <summary>
        /// Each minute it raises PropertyChanged for TimeZones. The list object is unchanged, so
        /// bindings simply re-read the same items.
        /// </summary>
        private void InitializeTimeUpdateTimer()
        {
            // Update the displayed times every minute to keep current time indicators accurate
            _timeUpdateTimer = new Microsoft.UI.Xaml.DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(1)
            };
            
            _timeUpdateTimer.Tick += (sender, e) =>
            {
                OnPropertyChanged(nameof(TimeZones));
            };
            
            _timeUpdateTimer.Start();
        }

        /// <summary>
        /// CallerMemberName supplies the caller's name by default; every call in this class passes
        /// a name explicitly.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Each getter refreshes its model from the controls and returns the same instance the view
        /// keeps using.
        /// </summary>
        private ContactInfo GetContactInfo()
        {
            UpdateContactInfoFromUI();
            return _contactInfo;
        }

        private StudyInfo GetStudyInfo()
        {
            UpdateStudyInfoFromUI();
            return _studyInfo;
        }

        private ProgramInfo GetProgramInfo()
        {
            UpdateProgramInfoFromUI();
            return _programInfo;
        }

        /// <summary>
        /// Does nothing when there is no saved data or its Name is empty. Desired service is
        /// restored before officer program and job, because changing the branch refills those
        /// lists. Errors only reach debug output.
        /// </summary>
        private async Task LoadSavedDataAsync()
        {
            try
            {
                var savedData = await _dataService.LoadDataAsync();
                if (savedData != null && !string.IsNullOrEmpty(savedData.Name))
                {
                    // Contact Information
                    if (NameTextBox != null) NameTextBox.Text = savedData.Name;
                    if (EmailTextBox != null) EmailTextBox.Text = savedData.Email;
                    if (PhoneTextBox != null) PhoneTextBox.Text = savedData.PhoneNumber;
                    
                    if (!string.IsNullOrEmpty(savedData.CountryCode) && CountryCodeComboBox != null)
                    {
                        var country = Countries.FirstOrDefault(c => c.Code == savedData.CountryCode);
                        if (country != null) CountryCodeComboBox.SelectedItem = country;
                    }
                    
                    if (!string.IsNullOrEmpty(savedData.TimeZone) && TimeZoneComboBox != null)
                    {
                        // TimeZones is a grouped List<TimeZoneDisplayItem>
                        var timeZoneOption = TimeZones?.FirstOrDefault(tz => !tz.IsHeader && tz.TimeZone?.Identifier == savedData.TimeZone);
                        if (timeZoneOption != null) TimeZoneComboBox.SelectedItem = timeZoneOption;
                    }

                    SetWeeklyAvailabilityFromString(savedData.WeeklyAvailability);
                    SetTimePreferencesFromList(savedData.TimePreferences);
                    if (AdditionalSchedulingNotesTextBox != null) AdditionalSchedulingNotesTextBox.Text = savedData.AdditionalSchedulingNotes;

                    // Study Materials
                    if (OtherMaterialsTextBox != null) OtherMaterialsTextBox.Text = savedData.OtherStudyMaterials;
                    
                    // The checkbox is set only when a saved date exists; otherwise the current
                    // state is left alone.
                    if (savedData.TestPlanningDate.HasValue && TestDatePicker != null)
                    {
                        HasTestDateCheckBox.IsChecked = true;
                        TestDatePicker.SelectedDate = savedData.TestPlanningDate;
                        TestDatePicker.Visibility = Visibility.Visible;
                    }
                    
                    SetProductCheckboxesFromList(savedData.ProductsOrServicesCurrentlyUsing);

                    // Program Info
                    SetServiceStatusFromString(savedData.ServiceStatus);
                    SetCurrentBranchFromString(savedData.CurrentBranch);
                    SetDesiredServiceFromString(savedData.DesiredService);
                    SetOfficerProgramFromString(savedData.OfficerProgram);
                    SetDesiredJobFromString(savedData.DesiredJob);
                    
                    if (OtherJobTextBox != null) OtherJobTextBox.Text = savedData.OtherJobSpecification;
                    if (AdditionalNotesTextBox != null) AdditionalNotesTextBox.Text = savedData.AdditionalInformation;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error loading saved data: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the data the same way as the submit path and hands it to the data service.
        /// Failures only reach debug output.
        /// </summary>
        private async Task SaveCurrentDataAsync()
        {
            try
            {
                UpdateContactInfoFromUI();
                UpdateStudyInfoFromUI();
                UpdateProgramInfoFromUI();

                var consolidatedData = ConsultationBookingData.FromModels(_contactInfo, _studyInfo, _programInfo);
                consolidatedData.WeeklyAvailability = GetSelectedWeeklyAvailability();

                await _dataService.SaveDataAsync(consolidatedData);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error saving current data: {ex.Message}");
            }
        }

        /// <summary>
        /// Any unrecognised string, including null, selects Weekdays Only.
        /// </summary>
        private void SetWeeklyAvailabilityFromString(string availability)
        {
            if (WeekdaysOnlyRadio == null || WeekendsOnlyRadio == null || BothWeekdaysAndWeekendsRadio == null) return;
            
            switch (availability)
            {
                case "Weekdays Only":
                    WeekdaysOnlyRadio.IsChecked = true;
                    break;
                case "Weekends Only":
                    WeekendsOnlyRadio.IsChecked = true;
                    break;
                case "Both Weekdays and Weekends":
                    BothWeekdaysAndWeekendsRadio.IsChecked = true;
                    break;
                default:
                    WeekdaysOnlyRadio.IsChecked = true;
                    break;
            }
        }

        private void SetTimePreferencesFromList(List<string> preferences)
        {
            if (preferences == null) return;
            
            if (EarlyMorningToggle != null) EarlyMorningToggle.IsOn = preferences.Contains("Early Morning (5AM-9AM)");
            if (MorningToggle != null) MorningToggle.IsOn = preferences.Contains("Morning (9AM-12PM)");
            if (AfternoonToggle != null) AfternoonToggle.IsOn = preferences.Contains("Afternoon (12PM-5PM)");
            if (EveningToggle != null) EveningToggle.IsOn = preferences.Contains("Evening (5PM-9PM)");
            if (LateEveningToggle != null) LateEveningToggle.IsOn = preferences.Contains("Late Evening (9PM-12AM)");
        }

        /// <summary>
        /// Each box is checked exactly when its text is in the list. Saved names with no matching
        /// box are ignored.
        /// </summary>
        private void SetProductCheckboxesFromList(List<string> products)
        {
            if (products == null || ProductsStackPanel?.Children == null) return;
            
            foreach (UIElement child in ProductsStackPanel.Children)
            {
                if (child is CheckBox checkBox && checkBox.Content != null)
                {
                    checkBox.IsChecked = products.Contains(checkBox.Content.ToString());
                }
            }
        }

        /// <summary>
        /// Uses "Guard" for GuardRadio. Any unmatched string leaves the radios as they are.
        /// </summary>
        private void SetServiceStatusFromString(string status)
        {
            if (string.IsNullOrEmpty(status)) return;
            
            if (status == "Civilian" && CivilianRadio != null)
                CivilianRadio.IsChecked = true;
            else if (status == "Active Duty" && ActiveDutyRadio != null)
                ActiveDutyRadio.IsChecked = true;
            else if (status == "Guard" && GuardRadio != null)
                GuardRadio.IsChecked = true;
            else if (status == "Reserve" && ReserveRadio != null)
                ReserveRadio.IsChecked = true;
        }

        /// <summary>
        /// Compares each item's ToString with the saved value. The items are display-name strings,
        /// so the saved value must be a display name. The first match wins, and no match leaves the
        /// selection unchanged.
        /// </summary>
        private void SetCurrentBranchFromString(string branch)
        {
            if (string.IsNullOrEmpty(branch) || CurrentBranchComboBox == null) return;
            
            for (int i = 0; i < CurrentBranchComboBox.Items.Count; i++)
            {
                if (CurrentBranchComboBox.Items[i].ToString() == branch)
                {
                    CurrentBranchComboBox.SelectedIndex = i;
                    break;
                }
            }
        }

        private void SetDesiredServiceFromString(string service)
        {
            if (string.IsNullOrEmpty(service) || DesiredBranchComboBox == null) return;
            
            for (int i = 0; i < DesiredBranchComboBox.Items.Count; i++)
            {
                if (DesiredBranchComboBox.Items[i].ToString() == service)
                {
                    DesiredBranchComboBox.SelectedIndex = i;
                    break;
                }
            }
        }

        private void SetOfficerProgramFromString(string program)
        {
            if (string.IsNullOrEmpty(program) || EntranceProgramComboBox == null) return;
            
            for (int i = 0; i < EntranceProgramComboBox.Items.Count; i++)
            {
                if (EntranceProgramComboBox.Items[i].ToString() == program)
                {
                    EntranceProgramComboBox.SelectedIndex = i;
                    break;
                }
            }
        }

        private void SetDesiredJobFromString(string job)
        {
            if (string.IsNullOrEmpty(job) || DesiredJobComboBox == null) return;
            
            for (int i = 0; i < DesiredJobComboBox.Items.Count; i++)
            {
                if (DesiredJobComboBox.Items[i].ToString() == job)
                {
                    DesiredJobComboBox.SelectedIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// The body contains no await, so it runs synchronously and returns an already-completed
        /// task. Any exception yields an empty ConsultationBookingData.
        /// </summary>
        public async Task<ConsultationBookingData> GetConsolidatedDataAsync()
        {
            try
            {
                UpdateContactInfoFromUI();
                UpdateStudyInfoFromUI();
                UpdateProgramInfoFromUI();

                var consolidatedData = ConsultationBookingData.FromModels(_contactInfo, _studyInfo, _programInfo);
                consolidatedData.WeeklyAvailability = GetSelectedWeeklyAvailability();

                return consolidatedData;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error getting consolidated data: {ex.Message}");
                return new ConsultationBookingData();
            }
        }

        /// <summary>
        /// Its only check is that EmailService.Instance is not null. Both failure paths show a
        /// dialog and return false.
        /// </summary>
        private async Task<bool> ValidateCriticalRequirements()
        {
            try
            {
                if (EmailService.Instance == null)
                {
                    await ShowEmailErrorDialog("Configuration Error", 
                        "Email service is not properly configured. Please contact support.\n\nWould you like to try again?", true);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Critical requirements validation error: {ex.Message}");
                await ShowEmailErrorDialog("System Error", 
                    "A critical system error occurred. Please try again or contact support.\n\n" +
                    "Would you like to try again?", true);
                return false;
            }
        }

        /// <summary>
        /// Races the email task against a 30-second delay. A true result within 30 s shows nothing,
        /// a false result shows the failure notice, and a send still running at 30 s shows the
        /// delay notice. Task.WhenAny does not cancel the losing task, so the email keeps running
        /// after the timeout. Other exceptions are only logged.
        /// </summary>
        private async Task ProcessEmailSubmissionWithFeedback(ConsultationSubmission submission)
        {
            try
            {
                // Start email operation with timeout
                var emailTask = SubmitConsultationEmailAsync(submission);
                
                // Wait for either completion or timeout (30 seconds)
                var timeoutTask = Task.Delay(30000);
                var completedTask = await Task.WhenAny(emailTask, timeoutTask);
                
                if (completedTask == timeoutTask)
                {
                    await ShowPostNavigationFeedback(false, "Your booking request is taking longer than expected to send. Please contact support if you do not receive a confirmation.");
                    return;
                }

                // SubmitConsultationEmailAsync catches internally and returns false, so a false
                // result is reported to the customer here.
                if (!await emailTask)
                {
                    await ShowPostNavigationFeedback(false, "Your booking request could not be sent. Please try again or contact support.");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Email processing error: {ex.Message}");
            }
        }

        /// <summary>
        /// Queues work on the UI thread, which starts a thread-pool wait of one second and then
        /// queues the dialog back onto the UI thread. The method returns right after the first
        /// enqueue, so callers finish before the dialog appears. Any error while building or
        /// showing the dialog is only logged.
        /// </summary>
        private async Task ShowPostNavigationFeedback(bool success, string message)
        {
            // Dispatch to the UI thread and create dialog there
            this.DispatcherQueue.TryEnqueue(() =>
            {
                _ = Task.Run(async () =>
                {
                    await Task.Delay(1000); // Wait for navigation animation
                    
                    this.DispatcherQueue.TryEnqueue(async () =>
                    {
                        try
                        {
                            var dialog = new ContentDialog
                            {
                                Title = success ? "✅ Success" : "⚠️ Notice",
                                Content = message,
                                CloseButtonText = "OK",
                                XamlRoot = this.XamlRoot
                            };
        
                            await dialog.ShowAsync();
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine($"Error showing post navigation feedback: {ex.Message}");
                        }
                    });
                });
            });
        }

        /// <summary>
        /// Static and side-effect free. The phone becomes the country code, a space, then the
        /// number, and with no country it starts with a space. Enum fields are written with
        /// ToString, so the email shows member names rather than display names. The test date uses
        /// yyyy-MM-dd, or "Not set".
        /// </summary>
        internal static ConsultationSubmission BuildSubmission(ConsultationBookingData consolidatedData,
            ContactInfo contact, StudyInfo study, ProgramInfo program,
            QuadeLia.Services.AccountSessionTracker.Snapshot account)
        {
            return new ConsultationSubmission(
                ClientName: contact.Name,
                ClientEmail: contact.Email,
                ClientPhone: $"{contact.Phone.Country?.Code} {contact.Phone.Number}",
                TimeZone: contact.SelectedTimeZone?.Identifier,
                AvailabilityInfo: $"Weekly: {consolidatedData.WeeklyAvailability}\n" +
                    $"Times: {string.Join(", ", consolidatedData.TimePreferences)}\n" +
                    $"Notes: {contact.Availability.AdditionalInfo}",
                StudyInfo: $"Products: {string.Join(", ", study.CurrentProducts)}\n" +
                    $"Materials: {study.CurrentMaterials}\n" +
                    $"Test Date: {study.AnticipatedTestDate?.ToString("yyyy-MM-dd") ?? "Not set"}\n" +
                    $"Attempts: {study.PreviousAttempts}",
                ProgramInfo: $"Service: {program.ServiceStatus}\n" +
                    $"Current Branch: {program.CurrentBranch}\n" +
                    $"Desired Branch: {program.DesiredBranch}\n" +
                    $"Program: {program.EntranceProgram}\n" +
                    $"Job: {program.DesiredJob}\n" +
                    $"Notes: {program.AdditionalNotes}",
                // Captured once by SubmitButton_Click, before any await.
                Account: account);
        }

        /// <summary>
        /// Any exception becomes false, so ProcessEmailSubmissionWithFeedback treats it like a
        /// failure reported by the service.
        /// </summary>
        private async Task<bool> SubmitConsultationEmailAsync(ConsultationSubmission submission)
        {
            try
            {
                // Delegate to EmailService
                var success = await EmailService.Instance.SubmitConsultationForAccount(
                    submission.Account,
                    submission.ClientName,
                    submission.ClientEmail,
                    submission.ClientPhone,
                    submission.TimeZone,
                    submission.AvailabilityInfo,
                    submission.StudyInfo,
                    submission.ProgramInfo
                );

                return success;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error submitting consultation email: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Runs inside Task.Run and swallows every exception, so the email step that follows it in
        /// SubmitButton_Click still runs.
        /// </summary>
        private async Task LogConsultationDataAsync(ConsultationBookingData consolidatedData)
        {
            await Task.Run(() =>
            {
                try
                {
                    foreach (var item in consolidatedData.TestHistoryDates)
                    {
                    }
                    
                    var firebaseData = _dataService.PrepareForFirebase(consolidatedData);
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    var jsonString = System.Text.Json.JsonSerializer.Serialize(firebaseData, options);
                }
                catch (Exception)
                {
                    // Runs after navigation already happened; nothing useful can be shown to the user now.
                }
            });
        }

        /// <summary>
        /// Try Again sets e.Cancel to keep the default close from running, hides the dialog itself,
        /// waits 100 ms, then reruns SubmitButton_Click with a null sender. With that null sender
        /// the rerun does not disable or relabel the button, and only RestoreSubmitButton's
        /// FindName fallback touches it.
        /// </summary>
        private async Task ShowEmailErrorDialog(string title, string message, bool showTryAgain = false)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                CloseButtonText = "Cancel",
                XamlRoot = this.XamlRoot
            };

            if (showTryAgain)
            {
                dialog.PrimaryButtonText = "Try Again";
                dialog.PrimaryButtonClick += async (s, e) =>
                {
                    e.Cancel = true;
                    dialog.Hide();
                    await Task.Delay(100);
                    SubmitButton_Click(null, null);
                };
            }

            await dialog.ShowAsync();
        }

        /// <summary>
        /// Always clears the in-progress flag and writes the fixed label. When sender is not a
        /// Button, it looks the button up by name.
        /// </summary>
        private void RestoreSubmitButton(object? sender = null)
        {
            _isSubmitting = false;
            if (sender is Button button)
            {
                button.IsEnabled = true;
                button.Content = "Submit Request";
                return;
            }

            if (FindName("SubmitButton") is Button submitButton)
            {
                submitButton.IsEnabled = true;
                submitButton.Content = "Submit Request";
            }
        }

        /// <summary>
        /// The confirmed booking request handed to the email service.
        /// </summary>
        internal sealed record ConsultationSubmission(
            string ClientName,
            string ClientEmail,
            string ClientPhone,
            string TimeZone,
            string AvailabilityInfo,
            string StudyInfo,
            string ProgramInfo,
            QuadeLia.Services.AccountSessionTracker.Snapshot Account);

        /// <summary>
        /// Clears stored data only; the controls on screen are not changed.
        /// </summary>
        public async Task ClearSavedDataAsync()
        {
            await _dataService.ClearDataAsync();
        }

        /// <summary>
        /// Shows the value's default text after a dollar sign. On failure the error is logged and
        /// PricingText keeps its current text.
        /// </summary>
        private async Task LoadPriceAsync()
        {
            try
            {
                var price = await PricingService.Instance.GetEffectivePriceAsync(true);
                if (PricingText != null)
                {
                    PricingText.Text = $"${price}";
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error loading price: {ex.Message}");
            }
        }
    }
}
