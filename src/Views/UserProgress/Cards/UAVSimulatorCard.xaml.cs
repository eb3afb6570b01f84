/*
 * Shows one UAV simulator test result: each time the UAVTestData dependency property changes, the
 * change callback recomputes two bar color hex strings and a formatted average time, then
 * refreshes the compiled bindings.
 */
using System;
using QuadeLia.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuadeLia.Views.UserProgress.Cards;

public sealed partial class UAVSimulatorCard : UserControl
{
    /// <summary>
    /// Registered with a null default and a change callback, so each change of value reaches
    /// UpdateComputedProperties.
    /// </summary>
    public static readonly DependencyProperty UAVTestDataProperty =
        DependencyProperty.Register(nameof(UAVTestData), typeof(UAVTestData), typeof(UAVSimulatorCard),
            new PropertyMetadata(null, OnUAVTestDataChanged));

    public UAVTestData? UAVTestData
    {
        get => (UAVTestData?)GetValue(UAVTestDataProperty);
        set => SetValue(UAVTestDataProperty, value);
    }

    /// <summary>
    /// These properties raise no change events; the view picks up new values through the
    /// Bindings.Update call.
    /// </summary>
    public string CorrectRatioColorHex { get; private set; } = "#3FD000";
    public string ReactionTimeColorHex { get; private set; } = "#3FD000";
    public string FormattedAverageTime { get; private set; } = "NA";

    public UAVSimulatorCard()
    {
        InitializeComponent();
        // Runs after InitializeComponent, so the generated bindings already exist.
        UpdateComputedProperties();
    }

    private static void OnUAVTestDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is UAVSimulatorCard card)
        {
            card.UpdateComputedProperties();
        }
    }

    private void UpdateComputedProperties()
    {
        try
        {
            if (UAVTestData == null)
            {
                CorrectRatioColorHex = "#3FD000";
                ReactionTimeColorHex = "#C91600";
                FormattedAverageTime = "NA";
                return;
            }

            // Correct/Total Ratio Bar Color (red if <80%, green if ≥80%)
            var accuracy = UAVTestData.AccuracyPercentage;
            // The threshold is inclusive: 0.8 gives the first hex and 0.79 gives the second.
            CorrectRatioColorHex = accuracy >= 0.8 ? "#3FD000" : "#C91600";

            // Reaction Time Bar Color (green if <2.500s AND correctTargets > 0)
            var hasCorrectTargets = UAVTestData.CorrectTargets > 0;
            var avgTime = UAVTestData.AverageTimePerCorrectTarget;
            // The limit is strict, so an average of exactly 2.5 gives the second hex, and 1.234
            // with targets gives the first and displays as "1.23".
            ReactionTimeColorHex = (hasCorrectTargets && avgTime < 2.5) ? "#3FD000" : "#C91600";

            // Formatted Average Time
            FormattedAverageTime = hasCorrectTargets ? avgTime.ToString("F2") : "NA";

            // Force binding update
            Bindings.Update();
        }
        catch (Exception)
        {
        }
    }
}
