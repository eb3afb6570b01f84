/*
 * Draws a quiz-progress bar from three numbers (correct count, incorrect count and a total), plus
 * a label and three brushes, all held as dependency properties so XAML can bind or set them.
 * TotalProgress, CorrectProgress and IncorrectProgress turn the counts into fractions clamped to
 * 0–1, and HasQuestions reports whether any count is above zero. A change to any of the three
 * numbers runs one shared callback that passes the names of those four derived values to
 * OnPropertyChanged. SetData, Reset and the colour helpers write several properties in one call.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using Windows.UI;

namespace QuadeLia.Views.Controls;

public sealed partial class VerticalProgressBar : UserControl
{
    // Property for the three data values
    public double CorrectQuestions
    {
        get => (double)GetValue(CorrectQuestionsProperty);
        set => SetValue(CorrectQuestionsProperty, value);
    }

    public double IncorrectQuestions
    {
        get => (double)GetValue(IncorrectQuestionsProperty);
        set => SetValue(IncorrectQuestionsProperty, value);
    }

    public double TotalQuestionsAnswered
    {
        get => (double)GetValue(TotalQuestionsAnsweredProperty);
        set => SetValue(TotalQuestionsAnsweredProperty, value);
    }

    // Property for the label below
    public string DifficultyLabel
    {
        get => (string)GetValue(DifficultyLabelProperty);
        set => SetValue(DifficultyLabelProperty, value);
    }

    // Color Properties for the three states
    public Brush TrackColor
    {
        get => (Brush)GetValue(TrackColorProperty);
        set => SetValue(TrackColorProperty, value);
    }
    
    public Brush CorrectColor
    {
        get => (Brush)GetValue(CorrectColorProperty);
        set => SetValue(CorrectColorProperty, value);
    }
    
    public Brush IncorrectColor
    {
        get => (Brush)GetValue(IncorrectColorProperty);
        set => SetValue(IncorrectColorProperty, value);
    }

    // Calculated properties
    public double TotalProgress
    {
        get
        {
            // A total of zero or below returns 0, which keeps 0/0 from giving NaN and a zero total
            // from giving infinity.
            if (TotalQuestionsAnswered <= 0) return 0;
            double completed = CorrectQuestions + IncorrectQuestions;
            // The two counts are summed before dividing and the result is clamped: 3 correct and 1
            // incorrect out of 8 gives 0.5, while 6 and 4 out of 8 gives 1.25, which is capped at
            // 1.
            return Math.Max(0, Math.Min(1, completed / TotalQuestionsAnswered));
        }
    }

    public double IncorrectProgress
    {
        get
        {
            if (TotalQuestionsAnswered <= 0) return 0;
            return Math.Max(0, Math.Min(1, IncorrectQuestions / TotalQuestionsAnswered));
        }
    }

    public double CorrectProgress
    {
        get
        {
            if (TotalQuestionsAnswered <= 0) return 0;
            // With 3 correct and 1 incorrect out of 8 this gives 0.375 and IncorrectProgress gives
            // 0.125, so the two add up to TotalProgress whenever no clamp applies.
            return Math.Max(0, Math.Min(1, CorrectQuestions / TotalQuestionsAnswered));
        }
    }

    /// <summary>
    /// Depends only on the counts and not on the total, so counts above zero with a total of 0 give
    /// true while every ratio above is 0.
    /// </summary>
    public bool HasQuestions => (CorrectQuestions + IncorrectQuestions) > 0;

    // Dependency Property Registration with property changed callback
    public static readonly DependencyProperty CorrectQuestionsProperty =
        DependencyProperty.Register(nameof(CorrectQuestions), typeof(double), typeof(VerticalProgressBar),
            new PropertyMetadata(0.0, OnDataValuesChanged));

    public static readonly DependencyProperty IncorrectQuestionsProperty =
        DependencyProperty.Register(nameof(IncorrectQuestions), typeof(double), typeof(VerticalProgressBar),
            new PropertyMetadata(0.0, OnDataValuesChanged));

    /// <summary>
    /// Defaults to 1 rather than 0, so a new control has a positive divisor and every ratio starts
    /// at 0.
    /// </summary>
    public static readonly DependencyProperty TotalQuestionsAnsweredProperty =
        DependencyProperty.Register(nameof(TotalQuestionsAnswered), typeof(double), typeof(VerticalProgressBar),
            new PropertyMetadata(1.0, OnDataValuesChanged));

    /// <summary>
    /// The label has no change callback, so setting it does not run OnDataValuesChanged.
    /// </summary>
    public static readonly DependencyProperty DifficultyLabelProperty =
        DependencyProperty.Register(nameof(DifficultyLabel), typeof(string), typeof(VerticalProgressBar),
            new PropertyMetadata("Easy"));

    // Color Dependency Properties
    public static readonly DependencyProperty TrackColorProperty =
        DependencyProperty.Register(nameof(TrackColor), typeof(Brush), typeof(VerticalProgressBar),
            new PropertyMetadata(new SolidColorBrush(Color.FromArgb(255, 225, 225, 225))));
            
    public static readonly DependencyProperty CorrectColorProperty =
        DependencyProperty.Register(nameof(CorrectColor), typeof(Brush), typeof(VerticalProgressBar),
            new PropertyMetadata(new SolidColorBrush(Color.FromArgb(255, 76, 175, 80))));
            
    public static readonly DependencyProperty IncorrectColorProperty =
        DependencyProperty.Register(nameof(IncorrectColor), typeof(Brush), typeof(VerticalProgressBar),
            new PropertyMetadata(new SolidColorBrush(Color.FromArgb(255, 244, 67, 54))));

    public VerticalProgressBar()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Shared by all three count properties; the type check is needed because the callback gets its
    /// owner only as a DependencyObject.
    /// </summary>
    private static void OnDataValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is VerticalProgressBar control)
        {
            control.OnPropertyChanged(nameof(TotalProgress));
            control.OnPropertyChanged(nameof(IncorrectProgress));
            control.OnPropertyChanged(nameof(CorrectProgress));
            control.OnPropertyChanged(nameof(HasQuestions));
        }
    }

    private void OnPropertyChanged(string propertyName)
    {
    }

    // Method to easily set all values at once
    public void SetData(double correct, double incorrect, double total, string label)
    {
        // Each of these three assignments runs OnDataValuesChanged on its own when its value
        // changes, so the callback can run up to three times, and until the last one the derived
        // values still use the old total.
        CorrectQuestions = correct;
        IncorrectQuestions = incorrect;
        TotalQuestionsAnswered = total;
        DifficultyLabel = label;
    }
    
    // Method to set the specific user colors
    public void SetUserProgressColors()
    {
        // Builds new brushes from the same ARGB values used as the registration defaults.
        TrackColor = new SolidColorBrush(Color.FromArgb(255, 225, 225, 225));
        CorrectColor = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80)); // #4CAF50
        IncorrectColor = new SolidColorBrush(Color.FromArgb(255, 244, 67, 54)); // #F44336
    }
    
    // Method to set custom colors
    public void SetColors(Color trackColor, Color correctColor, Color incorrectColor)
    {
        TrackColor = new SolidColorBrush(trackColor);
        CorrectColor = new SolidColorBrush(correctColor);
        IncorrectColor = new SolidColorBrush(incorrectColor);
    }
    
    // Method to reset to default values
    public void Reset()
    {
        // Puts the counts, total and label back to their registration defaults; the brushes stay
        // as they are.
        CorrectQuestions = 0;
        IncorrectQuestions = 0;
        TotalQuestionsAnswered = 1;
        DifficultyLabel = "Easy";
    }
}
