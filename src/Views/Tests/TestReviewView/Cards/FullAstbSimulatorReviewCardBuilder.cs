/*
 * Turns a list of review card models into WinUI elements and puts them in a host panel, rebuilding
 * the panel's children from scratch on each Populate call. Each card is a bold title followed by
 * rows. A row is either a gray section label, built from a single box flagged as a label, or a
 * star-sized grid of bordered metric boxes with fixed gap columns between them. Each card is a
 * rounded gray body layered over an offset, translucent black border that reads as a drop shadow,
 * with a transparent spacer below it. Box colors come from hex strings through a shared converter,
 * with gray fallbacks when no brush results.
 */
using System;
using System.Collections.Generic;
using QuadeLia.Converters;
using QuadeLia.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;
using MicrosoftWindowsColors = Microsoft.UI.Colors;

namespace QuadeLia.Views.Tests.TestReviewView.Cards;

/// <summary>
/// Builds Full ASTB review cards for Test Review.
/// </summary>
internal static class FullAstbSimulatorReviewCardBuilder
{
    /// <summary>
    /// Caps the width of the grid that holds both the shadow and the body, so the two always
    /// stretch together up to this limit.
    /// </summary>
    public const double MaxCardWidth = 892;
    private const double TitleFontSize = 20;
    private const double BoxFontSize = 22;
    private const double BoxBorderThickness = 4;
    private const double BoxGap = 12;
    private const double MetricBoxMinHeight = 88;
    private static readonly FontFamily TimesNewRoman = new("Times New Roman");
    private static readonly HexToBrushConverter HexToBrush = new();

    /// <summary>
    /// Resolves the shared user-progress cell gray (#EBEBEB), falling back to a literal brush.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush ResolveUserProgressCellGrayBrush()
    {
        // Application resources are checked first, so a brush registered under this key takes
        // precedence. A null Application.Current, a missing key, or a non-brush value all fall
        // through to the literal color.
        if (Application.Current?.Resources.TryGetValue("UserProgressCellGrayBrush", out var r) == true
            && r is Microsoft.UI.Xaml.Media.Brush b)
        {
            return b;
        }

        // 235 is 0xEB, so this is the opaque #EBEBEB named in the summary.
        return new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 235, 235, 235));
    }

    public static void Populate(Panel host, IReadOnlyList<FullAstbSimulatorReviewCardModel>? cards)
    {
        // Clearing happens before the null and empty check, so passing null or an empty list
        // empties the host instead of leaving the old cards in place.
        host.Children.Clear();
        if (cards is null || cards.Count == 0)
            return;
        foreach (var model in cards)
            host.Children.Add(BuildCard(model));
    }

    private static UIElement BuildCard(FullAstbSimulatorReviewCardModel model)
    {
        var inner = new StackPanel { Spacing = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        inner.Children.Add(new TextBlock
        {
            Text = model.Title ?? string.Empty,
            FontFamily = TimesNewRoman,
            FontSize = TitleFontSize,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(MicrosoftWindowsColors.Black),
            HorizontalAlignment = HorizontalAlignment.Left,
            TextAlignment = TextAlignment.Left,
            Margin = new Thickness(0, 9, 0, 0)
        });

        // A null Rows yields a card that has only its title.
        var rows = model.Rows ?? new List<IReadOnlyList<FullAstbSimulatorReviewMetricBox>>();
        foreach (var row in rows)
        {
            var rowEl = BuildRow(row);
            // Every path of BuildRow returns a FrameworkElement, so this always applies. For a
            // section label it replaces that label's own 8px top margin with 10px.
            if (rowEl is FrameworkElement fe)
                fe.Margin = new Thickness(0, 10, 0, 0);
            inner.Children.Add(rowEl);
        }

        var border = new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = ResolveUserProgressCellGrayBrush(),
            Padding = new Thickness(16),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = inner
        };
        // The shadow is added to the grid before the body, so it is drawn beneath it. The negative
        // right and bottom margins and the 2px downward translation let it peek out past the
        // body's lower-right edge, and its 13px corner radius is slightly larger than the body's
        // 10px.
        var shadow = new Border
        {
            Background = new SolidColorBrush(MicrosoftWindowsColors.Black),
            CornerRadius = new CornerRadius(13),
            Opacity = 0.30,
            Margin = new Thickness(0, 0, -2, -1),
            RenderTransform = new TranslateTransform { X = 0, Y = 2 }
        };
        // A Grid with no row or column definitions puts both children in the same cell, so the
        // shadow and the body overlap.
        var cardStack = new Grid
        {
            MaxWidth = MaxCardWidth,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        cardStack.Children.Add(shadow);
        cardStack.Children.Add(border);

        var wrapper = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch, Spacing = 0 };
        wrapper.Children.Add(cardStack);
        // Cards are added to the host without margins, so this 20px-tall transparent rectangle is
        // what separates one card from the next.
        wrapper.Children.Add(new Rectangle { Fill = new SolidColorBrush(MicrosoftWindowsColors.Transparent), Width = 10, Height = 20 });
        return wrapper;
    }

    private static UIElement BuildRow(IReadOnlyList<FullAstbSimulatorReviewMetricBox> boxes)
    {
        // An empty row still becomes an element and still receives the 10px row margin in
        // BuildCard.
        if (boxes is null || boxes.Count == 0)
            return new Grid();
        // The label style is used only when the row holds exactly one box. A label-flagged box
        // that shares a row with other boxes is drawn as an ordinary metric box.
        if (boxes.Count == 1 && boxes[0].IsSectionLabel)
        {
            var accent = HexToBrush.Convert("#999999", typeof(Brush), null!, null!) as Brush
                         ?? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0x99, 0x99, 0x99));
            return new TextBlock
            {
                Text = boxes[0].Text,
                FontFamily = TimesNewRoman,
                FontSize = TitleFontSize,
                FontWeight = FontWeights.Normal,
                Foreground = accent,
                HorizontalAlignment = HorizontalAlignment.Left,
                TextAlignment = TextAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0)
            };
        }

        var boxesGrid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top
        };
        // Star columns for boxes alternate with fixed gap columns. For example, weights 2, 1, 1
        // give the columns 2*, 12px, 1*, 12px, 1*, so the boxes get 1/2, 1/4 and 1/4 of the width
        // left after the 24px of gaps. A weight of zero or less counts as 1.
        for (var i = 0; i < boxes.Count; i++)
        {
            var w = boxes[i].ColumnWeight > 0 ? boxes[i].ColumnWeight : 1;
            boxesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
            if (i < boxes.Count - 1)
                boxesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(BoxGap) });
        }
        var col = 0;
        for (var i = 0; i < boxes.Count; i++)
        {
            var cell = BuildMetricBox(boxes[i]);
            Grid.SetColumn(cell, col);
            boxesGrid.Children.Add(cell);
            // Stepping by two skips the gap columns, so box i lands in column 2*i.
            col += 2;
        }
        return boxesGrid;
    }

    private static Border BuildMetricBox(FullAstbSimulatorReviewMetricBox box)
    {
        // The same brush colors both the border and the text. A hex value that the converter does
        // not turn into a brush falls back to gray.
        var bordBrush = HexToBrush.Convert(box.BorderColorHex, typeof(Brush), null!, null!) as Brush
                        ?? new SolidColorBrush(MicrosoftWindowsColors.Gray);
        var textBlock = new TextBlock
        {
            Text = box.Text ?? string.Empty,
            FontFamily = TimesNewRoman,
            FontSize = BoxFontSize,
            Foreground = bordBrush,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The boxes grid is top-aligned and therefore sized to its tallest box. Vertical stretch
        // plus the 88px minimum makes every box in a row share that height.
        return new Border
        {
            Background = new SolidColorBrush(MicrosoftWindowsColors.Transparent),
            BorderBrush = bordBrush,
            BorderThickness = new Thickness(BoxBorderThickness),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(20, 5, 20, 5),
            MinHeight = MetricBoxMinHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = textBlock
        };
    }
}
