/*
 * Shows a checkpoint screen between the steps of a full run: what was just finished, a row of
 * progress pips, details of the next step, and a continue button. A host sets it up through one of
 * two entry points. Initialize describes steps by TestSubject, and InitializeForPlanStep describes
 * them by plan codes. Each entry point stores the run state in fields, picks a new aircraft image,
 * calls UpdateUI, and scrolls back to the top. UpdateUI branches on _planStepMode; in plan-step
 * mode a resolved checkpoint kind selects one of five layouts. The control never advances the run
 * itself; the button only raises ContinueToNextComponentRequested for the host to act on.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;
using QuadeLia.Models;
using QuadeLia.Services;

namespace QuadeLia.Views;

public sealed partial class FullASTBTransitionView : UserControl
{
    /// <summary>
    /// Set only by Initialize; InitializeForPlanStep leaves it holding whatever value it had
    /// before.
    /// </summary>
    public TestSubject _currentCompletedComponent;
    /// <summary>
    /// The defaults below apply only until one of the two entry points overwrites them.
    /// </summary>
    private TestSubject _nextComponent = TestSubject.ReadingComprehension;
    private FullRunKind _kind = FullRunKind.AcademicASTB;
    private int _totalPlanSteps;
    private int _completedPlanStepNumber;
    private int _completedAcademicCount;
    private string _finishedPlanCode;
    private string _nextPlanCode;
    /// <summary>
    /// Chooses the branch taken by UpdateUI and by UpdateProgressBars: false after Initialize, true
    /// after InitializeForPlanStep.
    /// </summary>
    private bool _planStepMode;
    /// <summary>
    /// Selects the preset passed to FullRunPlan and AstbRunPlanLoader lookups; both entry points
    /// replace a blank key with "oar" or "acad".
    /// </summary>
    private string _presetKey = "acad";
    /// <summary>
    /// Raised only by the continue button, with no arguments, so the host must already know which
    /// step comes next.
    /// </summary>
    public event EventHandler ContinueToNextComponentRequested;

    private readonly string[] _aircraftImages = new[]
    {
        "ms-appx:///Assets/FullASTBTransitionAircraft/fa-18f_fullastb_transition_image.png",
        "ms-appx:///Assets/FullASTBTransitionAircraft/v_22_fullastb_transition_image.png",
        "ms-appx:///Assets/FullASTBTransitionAircraft/t-6b_fullastb_transition_image.png",
        "ms-appx:///Assets/FullASTBTransitionAircraft/e_2_fullastb_transition_image.png",
        "ms-appx:///Assets/FullASTBTransitionAircraft/t_45_fullastb_transition_image.png",
        "ms-appx:///Assets/FullASTBTransitionAircraft/f_35c_fullastb_transition_image.png",
        "ms-appx:///Assets/FullASTBTransitionAircraft/mh_60r_fullastb_transition_image.png"
    };
    /// <summary>
    /// One generator is kept for the instance's lifetime so repeated picks draw from a single
    /// sequence.
    /// </summary>
    private readonly Random _aircraftRandom = new Random();
    /// <summary>
    /// Remembers the previous pick so InitializeAircraftImage can avoid showing the same aircraft
    /// twice in a row.
    /// </summary>
    private string _selectedAircraftImage;

    public FullASTBTransitionView()
    {
        this.InitializeComponent();
        // Picks an image here so _selectedAircraftImage already has a value before either entry
        // point runs.
        InitializeAircraftImage();
    }

    public void Initialize(TestSubject completedComponent, TestSubject nextComponent, FullRunKind kind = FullRunKind.AcademicASTB, int totalPlanSteps = 0, int completedPlanStepNumber = 0, string presetKey = null, int completedAcademicCount = 0)
    {
        _planStepMode = false;
        _currentCompletedComponent = completedComponent;
        _nextComponent = nextComponent;
        _kind = kind;
        // With a blank key, AcademicOAR maps to "oar" and any other kind maps to "acad".
        _presetKey = string.IsNullOrWhiteSpace(presetKey) ? (kind == FullRunKind.AcademicOAR ? "oar" : "acad") : presetKey;
        // Any non-positive argument falls back to the manager's values. This and the next two
        // assignments follow that rule.
        _totalPlanSteps = totalPlanSteps > 0 ? totalPlanSteps : FullASTBManager.Instance.TotalComponents;
        // Converts the manager's zero-based plan index into a one-based step number, so index 2
        // becomes "Component 3".
        _completedPlanStepNumber = completedPlanStepNumber > 0
            ? completedPlanStepNumber
            : FullASTBManager.Instance.GetPlanIndexForAcademic(completedComponent) + 1;
        _completedAcademicCount = completedAcademicCount > 0
            ? completedAcademicCount
            : FullASTBManager.Instance.CompletedComponents.Count;

        // Rolls a new aircraft before UpdateUI so the illustration changes on each checkpoint when
        // the view is reused.
        InitializeAircraftImage();
        UpdateUI();
        // Runs after the content changes so a reused view starts each checkpoint at the top.
        ResetScrollToTop();
    }

    private void UpdateUI()
    {
        int completedNumber = _completedPlanStepNumber;
        int total = _totalPlanSteps;

        // Plan-step mode delegates all text to UpdatePlanStepUI. The illustration source is still
        // refreshed here, but that method decides whether it is visible.
        if (_planStepMode)
        {
            UpdatePlanStepUI(completedNumber, total);
            UpdateAircraftIllustration();
            return;
        }

        ComponentCompletedTitle.Text = "Component Completed";

        ProgressText.Text = $"Component {completedNumber} of {total} Completed";
        // The saved line depends on the preset and the count of finished academic components. When
        // it is blank, the line is collapsed instead of leaving an empty gap.
        var savedLine = FullRunPlan.SavedLineForPreset(_presetKey, _completedAcademicCount);
        SavedTextBlock.Text = savedLine;
        SavedTextBlock.Visibility = string.IsNullOrWhiteSpace(savedLine)
            ? Visibility.Collapsed
            : Visibility.Visible;
        UpdateProgressBars(completedNumber, total);

        // Removes any handoff rows and body text left over from an earlier plan-step handoff on
        // this same instance.
        ClearHandoffUi();

        NextStepLabelTextBlock.Text = "Next Component:";
        AcademicNextDetailsPanel.Visibility = Visibility.Visible;
        AircraftIllustration.Visibility = Visibility.Visible;
        NextComponentText.Text = FullRunPlan.ComponentTitle(_nextComponent);
        EstimatedTimeText.Text = FullRunPlan.EstimatedTime(_nextComponent);
        ComponentDescriptionText.Text = FullRunPlan.Description(_nextComponent);
        NextStepLabelTextBlock.Visibility = Visibility.Visible;
        UpdateAircraftIllustration();
        ContinueButtonText.Text = "Continue to Next Component";
        InfoCardBorder.Visibility = Visibility.Visible;
    }

    public void InitializeForPlanStep(
        string finishedCode,
        string nextCode,
        FullRunKind kind,
        int totalPlanSteps,
        int completedPlanStepNumber,
        string presetKey)
    {
        // Plan-step mode identifies the finished and next steps only by their codes, so
        // _currentCompletedComponent and _nextComponent are not used on this path.
        _planStepMode = true;
        _finishedPlanCode = finishedCode;
        _nextPlanCode = nextCode;
        _kind = kind;
        _presetKey = string.IsNullOrWhiteSpace(presetKey)
            ? (kind == FullRunKind.AcademicOAR ? "oar" : "acad")
            : presetKey;
        _totalPlanSteps = totalPlanSteps > 0 ? totalPlanSteps : FullASTBManager.Instance.TotalComponents;
        // Unlike Initialize, this path has no fallback, so the caller must supply the step number;
        // zero shows no pips as completed.
        _completedPlanStepNumber = completedPlanStepNumber;
        // Always read from the manager, because this path has no argument for it.
        _completedAcademicCount = FullASTBManager.Instance.CompletedComponents.Count;

        InitializeAircraftImage();
        UpdateUI();
        ResetScrollToTop();
    }

    private void UpdatePlanStepUI(int completedNumber, int total)
    {
        // The finished and next codes together decide which layout to show. Only the default
        // (academic-to-academic) case keeps the aircraft visible.
        var checkpointKind = FullRunCheckpointCopy.ResolveKind(_finishedPlanCode, _nextPlanCode);
        // The pips are built before the switch, so every layout shares the same progress row.
        UpdateProgressBars(completedNumber, total);

        switch (checkpointKind)
        {
            case FullRunCheckpointKind.Handoff:
                UpdateHandoffUI(completedNumber, total);
                AircraftIllustration.Visibility = Visibility.Collapsed;
                break;
            case FullRunCheckpointKind.SimulatorSaved:
                UpdateSimulatorSavedUI(completedNumber, total);
                AircraftIllustration.Visibility = Visibility.Collapsed;
                break;
            case FullRunCheckpointKind.RunComplete:
                UpdateRunCompleteUI(completedNumber, total);
                AircraftIllustration.Visibility = Visibility.Collapsed;
                break;
            case FullRunCheckpointKind.RunReady:
                UpdateRunReadyUI(completedNumber, total);
                AircraftIllustration.Visibility = Visibility.Collapsed;
                break;
            default:
                UpdateAcademicPlanStepUI(completedNumber, total);
                AircraftIllustration.Visibility = Visibility.Visible;
                UpdateAircraftIllustration();
                break;
        }
    }

    /// <summary>
    /// The plan-code counterpart of UpdateUI's academic layout. It always shows the saved line
    /// instead of looking it up by preset.
    /// </summary>
    private void UpdateAcademicPlanStepUI(int completedNumber, int total)
    {
        ClearHandoffUi();
        SetAcademicDetailRowsVisible(true);
        ComponentCompletedTitle.Text = "Component Completed";
        ProgressText.Text = FullRunCheckpointCopy.AcademicProgressLine(completedNumber, total);
        SavedTextBlock.Text = "Saved on this device";
        SavedTextBlock.Visibility = Visibility.Visible;
        NextStepLabelTextBlock.Text = "Next Component:";
        NextStepLabelTextBlock.Visibility = Visibility.Visible;
        AcademicNextDetailsPanel.Visibility = Visibility.Visible;
        NextComponentText.Text = AstbRunPlanLoader.ComponentTitleForCode(_nextPlanCode);
        EstimatedTimeText.Text = AstbRunPlanLoader.EstimatedTimeForCode(_nextPlanCode);
        ComponentDescriptionText.Text = AstbRunPlanLoader.ComponentDescriptionForCode(_nextPlanCode);
        ContinueButtonText.Text = "Continue to Next Component";
        InfoCardBorder.Visibility = Visibility.Visible;
    }

    private void UpdateSimulatorSavedUI(int completedNumber, int total)
    {
        ClearHandoffUi();
        // A simulator step shows only the next step's name, so the time row, its divider and the
        // description are hidden.
        SetAcademicDetailRowsVisible(false);
        var finishedTitle = FullRunCheckpointCopy.FinishedComponentDisplayName(_finishedPlanCode);
        ComponentCompletedTitle.Text = "Component saved";
        ProgressText.Text = FullRunCheckpointCopy.SimulatorSavedProgressLine(completedNumber, total, finishedTitle);
        SavedTextBlock.Text = "Saved on this device";
        SavedTextBlock.Visibility = Visibility.Visible;
        NextStepLabelTextBlock.Text = "Next";
        NextStepLabelTextBlock.Visibility = Visibility.Visible;
        AcademicNextDetailsPanel.Visibility = Visibility.Visible;
        NextComponentText.Text = AstbRunPlanLoader.DisplayNameForCode(_nextPlanCode);
        ContinueButtonText.Text = FullRunCheckpointCopy.ContinueToSimulator(_nextPlanCode);
        InfoCardBorder.Visibility = Visibility.Visible;
    }

    private void UpdateRunCompleteUI(int completedNumber, int total)
    {
        ClearHandoffUi();
        // No step follows the last one, so the whole next-step area is hidden and the button leads
        // to results.
        AcademicNextDetailsPanel.Visibility = Visibility.Collapsed;
        NextStepLabelTextBlock.Visibility = Visibility.Collapsed;
        ComponentCompletedTitle.Text = "Run complete";
        ProgressText.Text = FullRunCheckpointCopy.AcademicProgressLine(completedNumber, total);
        SavedTextBlock.Text = "Saved on this device";
        SavedTextBlock.Visibility = Visibility.Visible;
        ContinueButtonText.Text = "See Your Results";
        InfoCardBorder.Visibility = Visibility.Visible;
    }

    private void UpdateRunReadyUI(int completedNumber, int total)
    {
        ClearHandoffUi();
        SetAcademicDetailRowsVisible(true);
        ComponentCompletedTitle.Text = "Run Ready";
        // Always shows zero completed, whatever step number was passed in, because nothing has
        // been finished yet.
        ProgressText.Text = $"0 of {total} Completed";
        SavedTextBlock.Visibility = Visibility.Collapsed;
        NextComponentText.Text = AstbRunPlanLoader.ComponentTitleForCode(_nextPlanCode);
        EstimatedTimeText.Text = AstbRunPlanLoader.EstimatedTimeForCode(_nextPlanCode);
        ComponentDescriptionText.Text = AstbRunPlanLoader.ComponentDescriptionForCode(_nextPlanCode);
        ContinueButtonText.Text = FullRunCheckpointCopy.ContinueToSimulator(_nextPlanCode);
        NextStepLabelTextBlock.Visibility = Visibility.Visible;
        InfoCardBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Toggles only the time row, its divider and the description. The surrounding panel's
    /// visibility is set separately by each caller.
    /// </summary>
    private void SetAcademicDetailRowsVisible(bool academicTransition)
    {
        var visibility = academicTransition ? Visibility.Visible : Visibility.Collapsed;
        AcademicEstimatedTimeDivider.Visibility = visibility;
        AcademicEstimatedTimeRow.Visibility = visibility;
        ComponentDescriptionText.Visibility = visibility;
    }

    private void UpdateHandoffUI(int completedNumber, int total)
    {
        ClearHandoffUi();
        SetAcademicDetailRowsVisible(false);
        ComponentCompletedTitle.Text = "Academics complete";
        ProgressText.Text = FullRunCheckpointCopy.HandoffProgressLine(completedNumber, total);
        SavedTextBlock.Visibility = Visibility.Collapsed;
        HandoffSavedBodyTextBlock.Text = "What you have finished is saved on this device. You can stop here and take the simulators later when you are ready.";
        HandoffSavedBodyTextBlock.Visibility = Visibility.Visible;
        NextStepLabelTextBlock.Text = "Next: the simulators";
        NextStepLabelTextBlock.Visibility = Visibility.Visible;
        AcademicNextDetailsPanel.Visibility = Visibility.Collapsed;
        // The rows are rebuilt from the preset on each call rather than from the plan order held
        // by the manager.
        PopulateHandoffSimulatorRows();
        HandoffSimulatorListPanel.Visibility = Visibility.Visible;
        ContinueButtonText.Text = FullRunCheckpointCopy.ContinueToSimulator(_nextPlanCode);
        InfoCardBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Every layout method starts with this call because the same instance can move from a handoff
    /// checkpoint to another kind.
    /// </summary>
    private void ClearHandoffUi()
    {
        HandoffSimulatorListPanel.Children.Clear();
        HandoffSimulatorListPanel.Visibility = Visibility.Collapsed;
        HandoffSavedBodyTextBlock.Visibility = Visibility.Collapsed;
    }

    private void PopulateHandoffSimulatorRows()
    {
        HandoffSimulatorListPanel.Children.Clear();
        // Keeps the preset's order and drops every entry that is not a simulator, so the rows
        // appear in run order.
        var simulators = AstbRunPlanLoader.PresetOrder(_presetKey)
            .Where(AstbRunPlanLoader.IsSimulator)
            .ToList();

        foreach (var def in simulators)
        {
            // Each row is a bordered card holding a two-column grid: a code chip in an auto-width
            // column and a name stack filling the rest.
            var border = new Microsoft.UI.Xaml.Controls.Border
            {
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)),
                BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 224, 224, 224)),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12),
                Padding = new Microsoft.UI.Xaml.Thickness(12, 10, 12, 10)
            };

            var grid = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });

            var chip = new Microsoft.UI.Xaml.Controls.Border
            {
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 232, 244, 255)),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
                Padding = new Microsoft.UI.Xaml.Thickness(10, 4, 10, 4),
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                Child = new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = def.Code,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    FontSize = 14,
                    Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 28, 28, 30))
                }
            };
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(chip, 0);
            grid.Children.Add(chip);

            var stack = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 2 };
            stack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = FullAstbPretestOverviewCopy.CheckpointContinueTargetName(def.Code),
                FontSize = 16,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 28, 28, 30))
            });
            // Adds a time line only when EstimateMinutes has a value above zero. For example, 1
            // gives "1 minute", 5 gives "5 minutes", and null or 0 add no line.
            if (def.EstimateMinutes is { } minutes && minutes > 0)
            {
                stack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = minutes == 1 ? "1 minute" : $"{minutes} minutes",
                    FontSize = 13,
                    Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 109, 109, 112))
                });
            }
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(stack, 1);
            grid.Children.Add(stack);

            border.Child = grid;
            HandoffSimulatorListPanel.Children.Add(border);
        }
    }

    private void UpdateProgressBars(int completedNumber, int total)
    {
        // Any failure is swallowed so a problem with the pips never blocks the continue button.
        try
        {
            // Clearing first lets either branch rebuild the row from scratch on each update.
            ProgressBarsPanel.Children.Clear();

            // Plan-step mode uses labeled segments taken from the plan's codes, and ignores total.
            if (_planStepMode)
            {
                UpdateLabeledPlanProgressPips(completedNumber);
                return;
            }

            Microsoft.UI.Xaml.Media.Brush accentBrush;
            // Uses the system accent color when the app resources provide one, and otherwise a
            // fixed blue.
            if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("SystemAccentColor", out var accentColor))
            {
                accentBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush((Windows.UI.Color)accentColor);
            }
            else
            {
                accentBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 122, 255));
            }

            var darkerGreyBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 211, 211, 211));
            // Fits all pips into 320 units with 4-unit gaps. For example, 4 pips give (320 - 12) /
            // 4 = 77 each. The 72 fallback is never used, because the loop does not run when total
            // is 0.
            double pipWidth = total > 0 ? (320.0 - (4.0 * (total - 1))) / total : 72.0;

            for (int i = 0; i < total; i++)
            {
                var pip = new Microsoft.UI.Xaml.Controls.Border
                {
                    Width = pipWidth,
                    Height = 8,
                    CornerRadius = new Microsoft.UI.Xaml.CornerRadius(4),
                    Background = i < completedNumber ? accentBrush : darkerGreyBrush
                };

                ProgressBarsPanel.Children.Add(pip);
            }
        }
        catch (Exception)
        {
            // Keep transition screen usable even if progress pips fail to update.
        }
    }

    private void UpdateLabeledPlanProgressPips(int completedNumber)
    {
        // Prefers the live plan order from the manager and falls back to the preset's codes when
        // that list is null or empty.
        var codes = FullASTBManager.Instance.PlanOrder;
        if (codes == null || codes.Count == 0)
        {
            codes = AstbRunPlanLoader.PresetCodes(_presetKey);
        }

        int total = codes.Count;
        // With no codes at all the panel stays empty, since the caller has already cleared it.
        if (total <= 0)
        {
            return;
        }

        // A fixed blue is used here, not the system accent used by the unlabeled pips.
        var accentBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 122, 255));
        var simulatorDoneBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 245, 166, 35));
        var idleBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 211, 211, 211));
        var labelBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 109, 109, 112));

        ProgressBarsPanel.Spacing = 4;

        for (int i = 0; i < total; i++)
        {
            var code = codes[i];
            bool isSim = AstbRunPlanLoader.IsSimulatorCode(code);
            bool done = i < completedNumber;
            Microsoft.UI.Xaml.Media.Brush fillBrush;
            // Finished simulator steps get their own fill color, so academic and simulator
            // progress can be told apart.
            if (done && isSim)
            {
                fillBrush = simulatorDoneBrush;
            }
            else if (done)
            {
                fillBrush = accentBrush;
            }
            else
            {
                fillBrush = idleBrush;
            }

            // This is integer arithmetic, so the width is truncated before it becomes a double.
            // With 7 codes, (320 - 24) / 7 gives 42 rather than about 42.29.
            double pipWidth = total > 0 ? (320 - (4 * (total - 1))) / total : 72;

            // Each segment stacks the colored bar over its code label, so the label sits centered
            // under its own pip.
            var segment = new Microsoft.UI.Xaml.Controls.StackPanel
            {
                Spacing = 4,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                Width = pipWidth
            };

            segment.Children.Add(new Microsoft.UI.Xaml.Controls.Border
            {
                Height = 8,
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(4),
                Background = fillBrush
            });

            segment.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = code,
                FontSize = 10,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center,
                Foreground = labelBrush
            });

            ProgressBarsPanel.Children.Add(segment);
        }
    }

    private void OnContinueButtonClick(object sender, RoutedEventArgs e)
    {
        ContinueToNextComponentRequested?.Invoke(this, EventArgs.Empty);
    }

    private void InitializeAircraftImage()
    {
        // Draws an index from 0 to Length - 1. If that repeats the previous image, it steps to the
        // next index and wraps around: with 7 images, a repeat of index 6 becomes index 0.
        int index = _aircraftRandom.Next(_aircraftImages.Length);
        if (_aircraftImages.Length > 1 && _aircraftImages[index] == _selectedAircraftImage)
        {
            index = (index + 1) % _aircraftImages.Length;
        }

        _selectedAircraftImage = _aircraftImages[index];
    }

    private void UpdateAircraftIllustration()
    {
        // Builds the bitmap from the selected URI. If that throws, it falls back to the first
        // image in the list so the image element is not left without a source.
        try
        {
            AircraftIllustration.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(
                new Uri(_selectedAircraftImage));
        }
        catch (Exception)
        {
            // Keep the transition screen usable even if the illustration fails to load.
            AircraftIllustration.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(
                new Uri("ms-appx:///Assets/FullASTBTransitionAircraft/fa-18f_fullastb_transition_image.png"));
        }
    }

    private void ResetScrollToTop()
    {
        // Only the vertical offset is reset; the horizontal position is left as it was.
        if (MainScrollViewer != null)
        {
            MainScrollViewer.ScrollToVerticalOffset(0);
        }
    }
}
