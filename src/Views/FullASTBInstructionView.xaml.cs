/*
 * Fills an instruction panel from a preset key. Initialize picks the key and pulls the title,
 * description, optional choice subtitle, question count, time limit and component codes from the
 * loaders. It then sets which icons show and scrolls to the top. Pressing continue scrolls back to
 * the top and raises ContinueRequested for the host to act on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeLia.Models;
using QuadeLia.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace QuadeLia.Views;

/// <summary>
/// Overview for the AST-B battery and AST-B OAR.
/// </summary>
public sealed partial class FullASTBInstructionView : UserControl
{
    public event EventHandler ContinueRequested;

    public FullASTBInstructionView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Sets overview copy, icons, and component sequence.
    /// When only kind is passed (legacy callers), defaults academic presets.
    /// </summary>
    public void Initialize(FullRunKind kind = FullRunKind.AcademicASTB, string presetKey = null)
    {
        // An explicit presetKey wins over kind; with none, AcademicOAR maps to "oar" and every
        // other kind maps to "acad".
        string key = presetKey ?? (kind == FullRunKind.AcademicOAR ? "oar" : "acad");

        TitleTextBlock.Text = AstbRunPlanLoader.PresetTitle(key);
        DescriptionTextBlock.Text = FullRunPlan.OverviewDescriptionForPreset(kind, key);

        string choiceLabel = AstbRunPlanLoader.ChoiceLabel(key);
        if (ChoiceSubtitleTextBlock != null)
        {
            // A blank or whitespace-only label leaves the text empty and collapses the subtitle,
            // so it takes no space.
            ChoiceSubtitleTextBlock.Text = string.IsNullOrWhiteSpace(choiceLabel)
                ? string.Empty
                : choiceLabel;
            ChoiceSubtitleTextBlock.Visibility = string.IsNullOrWhiteSpace(choiceLabel)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        int totalQuestions = AstbRunPlanLoader.AcademicQuestionTotal(key);
        QuestionsValueTextBlock.Text = totalQuestions.ToString();
        TimeLimitValueTextBlock.Text = AstbRunPlanLoader.FormattedTimeLimit(key);
        // A total of zero or less hides both the questions row and its divider, although the value
        // text is still set.
        bool showQuestions = totalQuestions > 0;
        QuestionsRow.Visibility = showQuestions ? Visibility.Visible : Visibility.Collapsed;
        QuestionsDivider.Visibility = showQuestions ? Visibility.Visible : Visibility.Collapsed;

        UpdateIcon(kind, key);
        BuildComponentsSequence(key);
        ResetScrollToTop();
    }

    private void UpdateIcon(FullRunKind kind, string presetKey)
    {
        // The flag is true only for AcademicOAR, while "sims" matches in any letter case; the
        // four-icon grid shows only when neither holds, and if both hold, both single icons show.
        bool isAcademic = kind == FullRunKind.AcademicOAR;
        bool isSims = string.Equals(presetKey, "sims", StringComparison.OrdinalIgnoreCase);

        FullOARIconImage.Visibility = isAcademic ? Visibility.Visible : Visibility.Collapsed;
        SimulatorsIconImage.Visibility = isSims ? Visibility.Visible : Visibility.Collapsed;
        FullASTBIconGrid.Visibility = isAcademic || isSims ? Visibility.Collapsed : Visibility.Visible;

        if (isAcademic || isSims)
        {
            return;
        }

        MathIcon.Visibility = Visibility.Visible;
        ReadingIcon.Visibility = Visibility.Visible;
        MechanicalIcon.Visibility = Visibility.Visible;
        AviationIcon.Visibility = Visibility.Visible;

        Grid.SetRow(AviationIcon, 1);
        Grid.SetColumn(AviationIcon, 1);
    }

    private void BuildComponentsSequence(string presetKey)
    {
        IReadOnlyList<string> codes = AstbRunPlanLoader.PretestComponentCodes(presetKey);
        // The codes are joined with arrows, so one code shows alone and an empty list leaves the
        // text empty.
        ComponentsSequenceTextBlock.Text = string.Join(" → ", codes);
    }

    private void OnContinueClick(object sender, RoutedEventArgs e)
    {
        // The scroll resets before the event fires, so the panel starts at the top if it is shown
        // again.
        ResetScrollToTop();
        ContinueRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ResetScrollToTop()
    {
        if (MainScrollViewer != null)
        {
            MainScrollViewer.ScrollToVerticalOffset(0);
        }
    }
}
