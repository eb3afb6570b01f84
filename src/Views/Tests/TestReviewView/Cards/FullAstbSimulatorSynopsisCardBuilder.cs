/*
 * Rebuilds a host panel's children as a vertical run of bordered synopsis tiles, one per model.
 * Each tile shows a bold plan-code line followed by its non-blank metric lines, all centered and
 * drawn in the tile's border color. That color comes from a hex string through the shared
 * converter, with gray as the fallback. The gap between tiles is a top margin on every tile after
 * the first.
 */
using System;
using System.Collections.Generic;
using QuadeLia.Converters;
using QuadeLia.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using MicrosoftWindowsColors = Microsoft.UI.Colors;

namespace QuadeLia.Views.Tests.TestReviewView.Cards;

/// <summary>
/// Builds Full ASTB synopsis tiles for Test Review.
/// </summary>
internal static class FullAstbSimulatorSynopsisCardBuilder
{
    private const double TileFontSize = 16;
    private const double TileBorderThickness = 2.5;
    private const double TileMinHeight = 72;
    private const double TileSpacing = 10;

    private static readonly FontFamily TimesNewRoman = new("Times New Roman");
    private static readonly HexToBrushConverter HexToBrush = new();

    public static void Populate(Panel host, IReadOnlyList<FullAstbSimulatorSynopsisTileModel>? tiles)
    {
        // The host is cleared before the null and empty check, so null or empty input leaves it
        // with no tiles.
        host.Children.Clear();
        if (tiles is null || tiles.Count == 0)
            return;

        for (var i = 0; i < tiles.Count; i++)
        {
            var border = BuildTile(tiles[i]);
            // The first tile gets no top margin, so the stack starts flush with the host. Each
            // later tile gets a 10px gap above it.
            if (i > 0)
                border.Margin = new Thickness(0, TileSpacing, 0, 0);
            host.Children.Add(border);
        }
    }

    private static Border BuildTile(FullAstbSimulatorSynopsisTileModel model)
    {
        // This single accent brush colors the tile border and every text line inside it.
        var accent = HexToBrush.Convert(model.BorderColorHex, typeof(Brush), null!, null!) as Brush
                     ?? new SolidColorBrush(MicrosoftWindowsColors.Gray);

        var textStack = new StackPanel
        {
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The title line is always added. A null PlanCode becomes an empty line rather than being
        // skipped.
        textStack.Children.Add(BuildLine(model.PlanCode, accent, isTitle: true));
        foreach (var metricLine in model.MetricLines ?? new List<string>())
        {
            // Skipping blank or whitespace-only lines keeps them from adding empty rows plus the
            // 4px stack spacing.
            if (string.IsNullOrWhiteSpace(metricLine))
                continue;
            textStack.Children.Add(BuildLine(metricLine, accent, isTitle: false));
        }

        // The tile spacing constant is reused as the vertical padding, so text sits 10px from the
        // top and bottom borders.
        return new Border
        {
            Background = new SolidColorBrush(MicrosoftWindowsColors.Transparent),
            BorderBrush = accent,
            BorderThickness = new Thickness(TileBorderThickness),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, TileSpacing, 12, TileSpacing),
            MinHeight = TileMinHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = textStack
        };
    }

    /// <summary>
    /// Null text is replaced with an empty string. Title and metric lines share the same size,
    /// color and centering and differ only in weight.
    /// </summary>
    private static TextBlock BuildLine(string text, Brush accent, bool isTitle)
        => new()
        {
            Text = text ?? string.Empty,
            FontFamily = TimesNewRoman,
            FontSize = TileFontSize,
            FontWeight = isTitle ? FontWeights.Bold : FontWeights.Normal,
            Foreground = accent,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
}
