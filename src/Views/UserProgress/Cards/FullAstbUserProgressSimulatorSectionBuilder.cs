/*
 * Turns a list of simulator lines into a grid of bordered text tiles, three per row, inside a
 * caller-supplied host Grid. Populate clears the host, drops null entries, splits the rest into
 * chunks of three and has BuildRow make one nested Grid per chunk; BuildRow asks BuildTile for
 * each tile. Each tile's border and text share one accent brush converted from the line's hex
 * colour, falling back to gray. Lines whose plan code is DLT or ACT get their metric lines stacked
 * left-aligned in a centred block, while all other lines centre every text line.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using QuadeLia.Converters;
using QuadeLia.Models;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace QuadeLia.Views.UserProgress.Cards
{
    /// <summary>
    /// Builds standalone 3-column tile rows for the Full ASTB practice simulator (no row container chrome).
    /// </summary>
    internal static class FullAstbUserProgressSimulatorSectionBuilder
    {
        /// <summary>
        /// Chunk size for Populate; the last row can hold fewer tiles, so 7 lines give rows of 3, 3
        /// and 1.
        /// </summary>
        private const int TilesPerRow = 3;
        private const double TileMinHeight = 75;
        private const double TileGap = 8;
        private const double RowGap = 8;
        private const double TileFontSize = 16;
        private static readonly FontFamily TimesNewRoman = new("Times New Roman");
        /// <summary>
        /// One converter instance is shared by every tile this builder makes.
        /// </summary>
        private static readonly HexToBrushConverter HexToBrush = new();

        public static void Populate(Grid host, IReadOnlyList<FullAstbUserProgressSimulatorLine> lines)
        {
            // Clearing all three collections first makes a repeated call replace the previous
            // layout instead of appending to it, and a null or empty list leaves the host blank.
            host.Children.Clear();
            host.RowDefinitions.Clear();
            host.ColumnDefinitions.Clear();

            if (lines == null || lines.Count == 0)
            {
                return;
            }

            // The host has a single star column; the per-tile columns live in each row's own Grid.
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Nulls are removed before chunking so they never take a tile slot; if every entry is
            // null, rows is empty and the host gets no rows at all.
            var rows = lines
                .Where(l => l != null)
                .Chunk(TilesPerRow)
                .ToList();

            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // Only rows after the first get the RowGap top margin, so the first row sits flush
                // with the top of the host.
                var rowGrid = BuildRow(rows[rowIndex], rowIndex > 0);
                Grid.SetRow(rowGrid, rowIndex);
                host.Children.Add(rowGrid);
            }
        }

        private static Grid BuildRow(
            IReadOnlyList<FullAstbUserProgressSimulatorLine> lines,
            bool addTopGap)
        {
            var rowGrid = new Grid
            {
                Margin = new Thickness(0, addTopGap ? RowGap : 0, 0, 0)
            };

            // Columns are added per tile, not fixed at three, so a short last row spreads its
            // tiles across the full width: a row holding 1 tile fills the whole row rather than a
            // third of it.
            for (var i = 0; i < lines.Count; i++)
            {
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var tile = BuildTile(lines[i]);
                // A right margin of TileGap on every tile except the last puts gaps only between
                // tiles: three tiles get two gaps of 8.
                tile.Margin = new Thickness(0, 0, i == lines.Count - 1 ? 0 : TileGap, 0);
                Grid.SetColumn(tile, i);
                rowGrid.Children.Add(tile);
            }

            return rowGrid;
        }

        private static Border BuildTile(FullAstbUserProgressSimulatorLine line)
        {
            // If the converter's result is null or not a Brush, the as-cast yields null and gray
            // is used for both border and text.
            var accent = HexToBrush.Convert(line.BorderColorHex, typeof(Brush), null!, null) as Brush
                         ?? new SolidColorBrush(Colors.Gray);

            var content = new StackPanel
            {
                Spacing = 2,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            content.Children.Add(BuildLineText(line.PlanCode, accent));
            // DLT and ACT tiles show only Line1 and Line2 under the plan code; MoreLines is
            // ignored for them.
            if (UsesLeftAlignedMetricLines(line))
            {
                // Keep left alignment while centering the stacked text block inside compact tiles.
                content.Children.Add(BuildLeftAlignedMetricLines(line, accent));
            }
            else
            {
                // Line1 is always added even when blank (null becomes an empty TextBlock), while
                // Line2 and each extra line are skipped when null or whitespace.
                content.Children.Add(BuildLineText(line.Line1, accent));

                if (!string.IsNullOrWhiteSpace(line.Line2))
                {
                    content.Children.Add(BuildLineText(line.Line2, accent));
                }

                // A null MoreLines is treated as an empty list.
                foreach (var extra in line.MoreLines ?? Array.Empty<string>())
                {
                    if (!string.IsNullOrWhiteSpace(extra))
                    {
                        content.Children.Add(BuildLineText(extra, accent));
                    }
                }
            }

            // Stretching in both directions lets each tile fill its star column and the row's
            // height, so tiles in one row match the tallest, with TileMinHeight as a floor.
            return new Border
            {
                Background = new SolidColorBrush(Colors.Transparent),
                BorderBrush = accent,
                BorderThickness = new Thickness(2.5),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(6),
                MinHeight = TileMinHeight,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Child = content
            };
        }

        private static bool UsesLeftAlignedMetricLines(FullAstbUserProgressSimulatorLine? line)
        {
            // Null-conditional access makes a null line or null PlanCode return false; the
            // comparison ignores case, so "dlt" also matches.
            return string.Equals(line?.PlanCode, "DLT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(line?.PlanCode, "ACT", StringComparison.OrdinalIgnoreCase);
        }

        private static UIElement BuildLeftAlignedMetricLines(
            FullAstbUserProgressSimulatorLine line,
            Brush accent)
        {
            var stacked = new StackPanel
            {
                Spacing = 2,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            stacked.Children.Add(BuildLineText(line.Line1, accent, TextAlignment.Left));
            if (!string.IsNullOrWhiteSpace(line.Line2))
            {
                stacked.Children.Add(BuildLineText(line.Line2, accent, TextAlignment.Left));
            }

            var centeredHost = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            centeredHost.Children.Add(stacked);

            return centeredHost;
        }

        private static TextBlock BuildLineText(string text, Brush accent)
        {
            return BuildLineText(text, accent, TextAlignment.Center);
        }

        /// <summary>
        /// HorizontalAlignment follows the text alignment only for Left; any other TextAlignment
        /// value, such as Right or Justify, centres the block.
        /// </summary>
        private static TextBlock BuildLineText(string text, Brush accent, TextAlignment alignment)
        {
            return new TextBlock
            {
                Text = text ?? string.Empty,
                FontFamily = TimesNewRoman,
                FontSize = TileFontSize,
                Foreground = accent,
                HorizontalAlignment = alignment == TextAlignment.Left
                    ? HorizontalAlignment.Left
                    : HorizontalAlignment.Center,
                TextAlignment = alignment,
                TextWrapping = TextWrapping.Wrap
            };
        }
    }
}
