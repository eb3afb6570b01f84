/*
 * A WinUI user control that holds correct and incorrect answer counts for four difficulty levels,
 * plus a total answered, as dependency properties that XAML can bind to. Values arrive in one of
 * three ways: copied from a CompletedTestData, passed as nine numbers to SetAllValues, or set by
 * Reset, which zeroes the counts and sets the total to 1. SetUserProgressColors passes the call on
 * to four named child bars. TotalCorrectQuestions, TotalIncorrectQuestions and OverallAccuracy are
 * worked out from the current property values on each read and raise no change notifications.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QuadeLia.Models;
using Microsoft.UI.Xaml.Markup;
using WinRT.Interop;

namespace QuadeLia.Views.Controls;

public sealed partial class MultiDifficultyProgressBarStack : UserControl
{
    /// <summary>
    /// Each count is registered as a double with a default of 0.0. The default must stay a double
    /// literal: a plain 0 would store a boxed int, and the (double) cast in the getter would then
    /// throw.
    /// </summary>
    public static readonly DependencyProperty EasyQuestionsCorrectProperty =
        DependencyProperty.Register(nameof(EasyQuestionsCorrect), typeof(double), typeof(MultiDifficultyProgressBarStack), new PropertyMetadata(0.0));

    public static readonly DependencyProperty EasyQuestionsIncorrectProperty =
        DependencyProperty.Register(nameof(EasyQuestionsIncorrect), typeof(double), typeof(MultiDifficultyProgressBarStack), new PropertyMetadata(0.0));

    public static readonly DependencyProperty ModerateQuestionsCorrectProperty =
        DependencyProperty.Register(nameof(ModerateQuestionsCorrect), typeof(double), typeof(MultiDifficultyProgressBarStack), new PropertyMetadata(0.0));

    public static readonly DependencyProperty ModerateQuestionsIncorrectProperty =
        DependencyProperty.Register(nameof(ModerateQuestionsIncorrect), typeof(double), typeof(MultiDifficultyProgressBarStack), new PropertyMetadata(0.0));

    public static readonly DependencyProperty HardQuestionsCorrectProperty =
        DependencyProperty.Register(nameof(HardQuestionsCorrect), typeof(double), typeof(MultiDifficultyProgressBarStack), new PropertyMetadata(0.0));

    public static readonly DependencyProperty HardQuestionsIncorrectProperty =
        DependencyProperty.Register(nameof(HardQuestionsIncorrect), typeof(double), typeof(MultiDifficultyProgressBarStack), new PropertyMetadata(0.0));

    public static readonly DependencyProperty VeryHardQuestionsCorrectProperty =
        DependencyProperty.Register(nameof(VeryHardQuestionsCorrect), typeof(double), typeof(MultiDifficultyProgressBarStack), new PropertyMetadata(0.0));

    public static readonly DependencyProperty VeryHardQuestionsIncorrectProperty =
        DependencyProperty.Register(nameof(VeryHardQuestionsIncorrect), typeof(double), typeof(MultiDifficultyProgressBarStack), new PropertyMetadata(0.0));

    /// <summary>
    /// Unlike the counts, the total defaults to 1.0, the same value Reset assigns.
    /// </summary>
    public static readonly DependencyProperty TotalQuestionsAnsweredProperty =
        DependencyProperty.Register(nameof(TotalQuestionsAnswered), typeof(double), typeof(MultiDifficultyProgressBarStack), new PropertyMetadata(1.0));
    /// <summary>
    /// InitializeComponent loads the markup and connects the named child elements, so
    /// SetUserProgressColors can only reach the bars after it has run.
    /// </summary>
    public MultiDifficultyProgressBarStack()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// The wrappers only forward to GetValue and SetValue. XAML bindings can set the dependency
    /// property directly without calling them, so any logic added to a setter here would not run in
    /// that case.
    /// </summary>
    public double EasyQuestionsCorrect
    {
        get => (double)GetValue(EasyQuestionsCorrectProperty);
        set => SetValue(EasyQuestionsCorrectProperty, value);
    }

    public double EasyQuestionsIncorrect
    {
        get => (double)GetValue(EasyQuestionsIncorrectProperty);
        set => SetValue(EasyQuestionsIncorrectProperty, value);
    }

    public double ModerateQuestionsCorrect
    {
        get => (double)GetValue(ModerateQuestionsCorrectProperty);
        set => SetValue(ModerateQuestionsCorrectProperty, value);
    }

    public double ModerateQuestionsIncorrect
    {
        get => (double)GetValue(ModerateQuestionsIncorrectProperty);
        set => SetValue(ModerateQuestionsIncorrectProperty, value);
    }

    public double HardQuestionsCorrect
    {
        get => (double)GetValue(HardQuestionsCorrectProperty);
        set => SetValue(HardQuestionsCorrectProperty, value);
    }

    public double HardQuestionsIncorrect
    {
        get => (double)GetValue(HardQuestionsIncorrectProperty);
        set => SetValue(HardQuestionsIncorrectProperty, value);
    }

    public double VeryHardQuestionsCorrect
    {
        get => (double)GetValue(VeryHardQuestionsCorrectProperty);
        set => SetValue(VeryHardQuestionsCorrectProperty, value);
    }

    public double VeryHardQuestionsIncorrect
    {
        get => (double)GetValue(VeryHardQuestionsIncorrectProperty);
        set => SetValue(VeryHardQuestionsIncorrectProperty, value);
    }

    public double TotalQuestionsAnswered
    {
        get => (double)GetValue(TotalQuestionsAnsweredProperty);
        set => SetValue(TotalQuestionsAnsweredProperty, value);
    }

    

    /// <summary>
    /// Copies the eight counts one for one, and maps QuestionsAnswered onto TotalQuestionsAnswered.
    /// No check ties that total to the sum of the counts. A null testData throws on the first read.
    /// </summary>
    public void SetFromCompletedTestData(CompletedTestData testData)
    {
        EasyQuestionsCorrect = testData.EasyQuestionsCorrect;
        EasyQuestionsIncorrect = testData.EasyQuestionsIncorrect;
        ModerateQuestionsCorrect = testData.ModerateQuestionsCorrect;
        ModerateQuestionsIncorrect = testData.ModerateQuestionsIncorrect;
        HardQuestionsCorrect = testData.HardQuestionsCorrect;
        HardQuestionsIncorrect = testData.HardQuestionsIncorrect;
        VeryHardQuestionsCorrect = testData.VeryHardQuestionsCorrect;
        VeryHardQuestionsIncorrect = testData.VeryHardQuestionsIncorrect;
        TotalQuestionsAnswered = testData.QuestionsAnswered;
    }

    /// <summary>
    /// Assigns the values in the same order as SetFromCompletedTestData. Each assignment raises its
    /// own property change, so a listener can see a mix of old and new values between these steps.
    /// </summary>
    public void SetAllValues(
        double easyCorrect, double easyIncorrect,
        double moderateCorrect, double moderateIncorrect,
        double hardCorrect, double hardIncorrect,
        double veryHardCorrect, double veryHardIncorrect,
        double totalAnswered)
    {
        EasyQuestionsCorrect = easyCorrect;
        EasyQuestionsIncorrect = easyIncorrect;
        ModerateQuestionsCorrect = moderateCorrect;
        ModerateQuestionsIncorrect = moderateIncorrect;
        HardQuestionsCorrect = hardCorrect;
        HardQuestionsIncorrect = hardIncorrect;
        VeryHardQuestionsCorrect = veryHardCorrect;
        VeryHardQuestionsIncorrect = veryHardIncorrect;
        TotalQuestionsAnswered = totalAnswered;
    }

    /// <summary>
    /// Returns every count to its registered default, and the total to 1, as at construction.
    /// </summary>
    public void Reset()
    {
        EasyQuestionsCorrect = 0;
        EasyQuestionsIncorrect = 0;
        ModerateQuestionsCorrect = 0;
        ModerateQuestionsIncorrect = 0;
        HardQuestionsCorrect = 0;
        HardQuestionsIncorrect = 0;
        VeryHardQuestionsCorrect = 0;
        VeryHardQuestionsIncorrect = 0;
        TotalQuestionsAnswered = 1; // Use 1 to avoid division by zero initially
    }

    /// <summary>
    /// The null-conditional calls skip any bar that is not yet connected, so calling this early
    /// does nothing rather than throwing.
    /// </summary>
    public void SetUserProgressColors()
    {
        EasyProgressBar?.SetUserProgressColors();
        ModerateProgressBar?.SetUserProgressColors();  
        HardProgressBar?.SetUserProgressColors();  
        VeryHardProgressBar?.SetUserProgressColors();  
    }

    /// <summary>
    /// Sums the four correct counts each time it is read; for example, 2 + 3 + 1 + 0 gives 6.
    /// </summary>
    public double TotalCorrectQuestions => 
        EasyQuestionsCorrect + ModerateQuestionsCorrect + HardQuestionsCorrect + VeryHardQuestionsCorrect;

    public double TotalIncorrectQuestions => 
        EasyQuestionsIncorrect + ModerateQuestionsIncorrect + HardQuestionsIncorrect + VeryHardQuestionsIncorrect;

    /// <summary>
    /// Returns a fraction from 0 to 1, not a percentage. The denominator is correct plus incorrect,
    /// not TotalQuestionsAnswered.
    /// </summary>
    public double OverallAccuracy
    {
        get
        {
            // For example, 6 correct and 2 incorrect give a total of 8 and an accuracy of 0.75. A
            // total of 0 returns 0 instead of dividing.
            var total = TotalCorrectQuestions + TotalIncorrectQuestions;
            return total == 0 ? 0 : TotalCorrectQuestions / total;
        }
    }
}
