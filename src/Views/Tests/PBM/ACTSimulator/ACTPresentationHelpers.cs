/*
 * Supplies the WinUI-side drawing and timing helpers for the ACT simulator screen. A
 * Stopwatch-based millisecond clock feeds the engine's countdown, and the brush and text helpers
 * build non-hit-testable elements placed absolutely on a Canvas. Item drawing clears the canvas,
 * draws the question box and the two answer boxes, and keeps the answer borders so feedback can
 * restyle them later. The countdown drives an engine countdown from a 50 ms DispatcherTimer
 * guarded by a generation counter, while the pulse ramps an element's opacity between 0.3 and 1.0
 * until stopped.
 */
namespace QuadeLia.Views.Tests.PBM.ACTSimulator;

using System;
using System.Diagnostics;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using WinUITextWeight = global::Windows.UI.Text.FontWeight;

/// <summary>
/// Platform concretions behind the shared ACT engine's timing primitives,
/// and the item drawing.
/// </summary>
internal static class ACTClock
{
    /// <summary>
    /// Converts Stopwatch ticks to milliseconds: with a Frequency of 10,000,000, a timestamp of
    /// 25,000,000 gives 2500.0. The value is useful only as a difference between readings, not as
    /// wall-clock time.
    /// </summary>
    public static double NowMs => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
}

internal static class ACTBrush
{
    public static readonly Microsoft.UI.Xaml.Media.FontFamily SegoeUI = new("Segoe UI");

    /// <summary>
    /// Unpacks 0xAARRGGBB by shifting and then keeping the low byte: 0xFFE6C227 gives A=0xFF,
    /// R=0xE6, G=0xC2, B=0x27.
    /// </summary>
    public static Windows.UI.Color ColorOf(uint argb) =>
        Windows.UI.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>
    /// Allocates a new brush on every call, so no brush instance is shared between elements.
    /// </summary>
    public static Microsoft.UI.Xaml.Media.SolidColorBrush Of(uint argb) =>
        new(ColorOf(argb));

    /// <summary>
    /// Null text becomes empty. Hit-testing is off so the text never takes pointer input meant for
    /// what lies beneath it.
    /// </summary>
    public static Microsoft.UI.Xaml.Controls.TextBlock Text(
        string text, double size, WinUITextWeight weight, uint color) => new()
    {
        Text = text ?? string.Empty,
        FontFamily = SegoeUI,
        FontSize = size,
        FontWeight = weight,
        Foreground = Of(color),
        IsHitTestVisible = false,
    };

    public static Microsoft.UI.Xaml.Controls.TextBlock CenteredLine(
        Microsoft.UI.Xaml.Controls.Canvas canvas,
        string text,
        double top,
        double size,
        WinUITextWeight weight,
        uint color)
    {
        var line = Text(text, size, weight, color);
        // A fixed 1600-wide band starting at x=0 centres the text on x=800, whatever the canvas's
        // actual width.
        line.Width = 1600;
        line.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center;
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(line, 0);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(line, top);
        canvas.Children.Add(line);
        return line;
    }

    public static Microsoft.UI.Xaml.Controls.TextBlock CenteredAt(
        Microsoft.UI.Xaml.Controls.Canvas canvas,
        string text,
        double centerX,
        double top,
        double size,
        WinUITextWeight weight,
        uint color)
    {
        var line = Text(text, size, weight, color);
        // The 600-wide band is shifted left by half its width so its midpoint lands on centerX:
        // centerX 500 gives Left 200, spanning 200–800.
        line.Width = 600;
        line.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center;
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(line, centerX - 300);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(line, top);
        canvas.Children.Add(line);
        return line;
    }

    public static void Place(Microsoft.UI.Xaml.UIElement element, double x, double y)
    {
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(element, x);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(element, y);
    }
}

/// <summary>
/// The item drawing port: one item's two stimulus boxes, and per-answer
/// feedback drawn in a single style — halo, restyled border, corner badge —
/// identical for both answer sides.
/// </summary>
internal sealed class ACTItemDrawing
{
    /// <summary>
    /// Maps each answer side to its border so ShowFeedback can restyle that box later. The question
    /// box is not kept because feedback never targets it.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<ACTSide, Microsoft.UI.Xaml.Controls.Border> _answerBoxes = new();
    private readonly Microsoft.UI.Xaml.Controls.Canvas _canvas;

    private ACTItemDrawing(Microsoft.UI.Xaml.Controls.Canvas canvas, ACTItem item)
    {
        _canvas = canvas;
        Item = item;
    }

    public ACTItem Item { get; }

    public static ACTItemDrawing Draw(
        Microsoft.UI.Xaml.Controls.Canvas canvas,
        ACTItem item,
        string hintTop,
        string hintBottom,
        double hintTopY,
        double hintBottomY,
        double hintFont)
    {
        // Clearing first means each Draw replaces everything on the canvas, including earlier glow
        // rings, badges and hints.
        canvas.Children.Clear();
        var drawing = new ACTItemDrawing(canvas, item);
        drawing.AddBox(ACTWinLayout.Game.QuestionBox, item.Top, isTop: true);
        drawing._answerBoxes[ACTSide.Left] = drawing.AddBox(ACTWinLayout.Game.LeftBox, item.Left, isTop: false);
        drawing._answerBoxes[ACTSide.Right] = drawing.AddBox(ACTWinLayout.Game.RightBox, item.Right, isTop: false);
        // Hints appear only when both strings are non-null; a single hint on its own is ignored.
        if (hintTop != null && hintBottom != null)
        {
            var hintColor = 0xFFE6C227u;
            ACTBrush.CenteredLine(canvas, hintTop, hintTopY, hintFont, Microsoft.UI.Text.FontWeights.Bold, hintColor);
            ACTBrush.CenteredLine(canvas, hintBottom, hintBottomY, hintFont, Microsoft.UI.Text.FontWeights.Bold, hintColor);
        }

        return drawing;
    }

    // The box chrome, then its contents: the top word, a drawn arrow row, or
    // one answer word.
    private Microsoft.UI.Xaml.Controls.Border AddBox(ACTWinRect frame, ACTStimulus stimulus, bool isTop)
    {
        // The box is added before its arrows, and Canvas stacks children in insertion order, so
        // arrows drawn later sit above the black fill.
        var box = new Microsoft.UI.Xaml.Controls.Border
        {
            Width = frame.W,
            Height = frame.H,
            Background = ACTBrush.Of(0xFF000000u),
            BorderBrush = ACTBrush.Of(0xFFF2F4F7u),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(ACTWinLayout.Game.BoxStroke),
            IsHitTestVisible = false,
        };
        ACTBrush.Place(box, frame.X, frame.Y);
        _canvas.Children.Add(box);
        // A colour word becomes the border's centred child. It reads both nullable values with
        // .Value, so a colour-word stimulus must carry both a name and an ink.
        if (stimulus.IsColorWord)
        {
            var word = ACTBrush.Text(
                ACTRawValues.Word(stimulus.ColorWordName.Value),
                isTop ? ACTWinLayout.Game.WordFontTop : ACTWinLayout.Game.WordFontAnswer,
                Microsoft.UI.Text.FontWeights.Bold,
                ACTWinLayout.Colors.Ink(stimulus.InkColor.Value));
            // Tight line bounds drop the font's extra line spacing, so vertical centring follows
            // the glyphs rather than the full line height.
            word.TextLineBounds = Microsoft.UI.Xaml.TextLineBounds.Tight;
            word.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
            word.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
            box.Child = word;
            return box;
        }

        // Arrows are separate canvas polygons, not children of the border. Frame i pairs with
        // ArrowRow[i], and the loop is bounded by the frame count.
        var arrows = ACTWinLayout.Game.ArrowFrames(frame, stimulus.ArrowRow.Count);
        for (var index = 0; index < arrows.Count; index++)
        {
            var arrow = arrows[index];
            var pointsRight = stimulus.ArrowRow[index] == ACTDirection.Right;
            var outline = new Microsoft.UI.Xaml.Shapes.Polygon
            {
                Stroke = ACTBrush.Of(0xFFF2F4F7u),
                StrokeThickness = ACTWinLayout.Game.ArrowStroke,
                StrokeLineJoin = Microsoft.UI.Xaml.Media.PenLineJoin.Miter,
                IsHitTestVisible = false,
            };
            // A right arrow has its vertical edge at X and its apex at (Right, MidY); a left arrow
            // mirrors this with its apex at (X, MidY).
            if (pointsRight)
            {
                outline.Points.Add(new Windows.Foundation.Point(arrow.X, arrow.Y));
                outline.Points.Add(new Windows.Foundation.Point(arrow.Right, arrow.MidY));
                outline.Points.Add(new Windows.Foundation.Point(arrow.X, arrow.Bottom));
            }
            else
            {
                outline.Points.Add(new Windows.Foundation.Point(arrow.Right, arrow.Y));
                outline.Points.Add(new Windows.Foundation.Point(arrow.X, arrow.MidY));
                outline.Points.Add(new Windows.Foundation.Point(arrow.Right, arrow.Bottom));
            }

            _canvas.Children.Add(outline);
        }

        return box;
    }

    /// <summary>
    /// Recolours and thickens the chosen border, then adds glow rings behind it and a badge.
    /// Calling it twice for a side stacks a second set of rings and badge, because nothing is
    /// removed until the next Draw.
    /// </summary>
    public void ShowFeedback(ACTSide side, bool correct)
    {
        var box = _answerBoxes[side];
        var color = correct ? 0xFF4BF000u : 0xFFC91600u;
        box.BorderBrush = ACTBrush.Of(color);
        box.BorderThickness = new Microsoft.UI.Xaml.Thickness(ACTWinLayout.Game.FeedbackStroke);
        AddGlow(ACTWinLayout.Game.Box(side), color);
        AddBadge(side, correct);
    }

    // Two stacked rings per answer: a full-thickness ring just outside the box
    // plus a faded, wider one behind it — the draw layer's soft outer glow.
    private void AddGlow(ACTWinRect frame, uint color)
    {
        var blur = ACTWinLayout.Game.GlowBlur;
        var inset = blur / 2.0;
        // Two rings, both inset thick: with GlowBlur 20, the inner ring extends the frame by 10 on
        // each side at 0.55 opacity, and the outer ring by 20 at 0.22. Each corner radius equals
        // that ring's spread.
        foreach (var (spread, opacity) in new[] { (inset, 0.55), (blur, 0.22) })
        {
            var ring = new Microsoft.UI.Xaml.Controls.Border
            {
                Width = frame.W + (2 * spread),
                Height = frame.H + (2 * spread),
                BorderBrush = ACTBrush.Of(color),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(inset),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(spread),
                Opacity = opacity,
                IsHitTestVisible = false,
            };
            ACTBrush.Place(ring, frame.X - spread, frame.Y - spread);
            // Inserting at index 0 sends each ring to the back. The outer ring, inserted second,
            // ends up beneath the inner one, and both sit under the boxes.
            _canvas.Children.Insert(0, ring);
        }
    }

    /// <summary>
    /// The disc is added first and the glyph after it, so the glyph draws on top: black on green
    /// when correct, white on red when wrong.
    /// </summary>
    public void AddBadge(ACTSide side, bool correct)
    {
        var badge = ACTWinLayout.Game.BadgeFrame(side);
        var disc = new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = badge.W,
            Height = badge.H,
            Fill = ACTBrush.Of(correct ? 0xFF4BF000u : 0xFFC91600u),
            IsHitTestVisible = false,
        };
        ACTBrush.Place(disc, badge.X, badge.Y);
        _canvas.Children.Add(disc);
        var glyph = ACTWinLayout.Game.BadgeGlyph;
        // Stroke is 20% of the glyph size, so a glyph of 30 gives a stroke of 6.
        var stroke = glyph * 0.2;
        var glyphBrush = ACTBrush.Of(correct ? 0xFF000000u : 0xFFFFFFFFu);
        var cx = badge.MidX;
        var cy = badge.MidY;
        if (correct)
        {
            var check = new Microsoft.UI.Xaml.Shapes.Polyline
            {
                Stroke = glyphBrush,
                StrokeThickness = stroke,
                StrokeStartLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
                StrokeEndLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
                StrokeLineJoin = Microsoft.UI.Xaml.Media.PenLineJoin.Round,
                IsHitTestVisible = false,
            };
            // With glyph 30 and the centre at the origin, the check runs (-12.6, 0.6) → (-3.6,
            // 9.6) → (13.2, -9). Y grows downward, so the middle point is the lowest.
            check.Points.Add(new Windows.Foundation.Point(cx - (glyph * 0.42), cy + (glyph * 0.02)));
            check.Points.Add(new Windows.Foundation.Point(cx - (glyph * 0.12), cy + (glyph * 0.32)));
            check.Points.Add(new Windows.Foundation.Point(cx + (glyph * 0.44), cy - (glyph * 0.30)));
            _canvas.Children.Add(check);
        }
        else
        {
            // Two diagonals through the centre, each reaching ±0.32·glyph on both axes, form the
            // X.
            var half = glyph * 0.32;
            foreach (var seg in new[]
            {
                (cx - half, cy - half, cx + half, cy + half),
                (cx + half, cy - half, cx - half, cy + half),
            })
            {
                _canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Line
                {
                    X1 = seg.Item1, Y1 = seg.Item2, X2 = seg.Item3, Y2 = seg.Item4,
                    Stroke = glyphBrush,
                    StrokeThickness = stroke,
                    StrokeStartLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
                    StrokeEndLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
                    IsHitTestVisible = false,
                });
            }
        }
    }
}

/// <summary>
/// The count-in before a round. Every countdown start bumps a generation
/// counter and every callback checks it first, so a Stop() — which bumps
/// it too — can never be joined by a leftover beat firing after
/// cancel/save/disconnect.
/// </summary>
internal sealed class ACTTimerCountdown
{
    private readonly ACTWinCountdown _countdown = new();
    private readonly Action _done;
    private readonly Action<int> _show;
    /// <summary>
    /// Incremented by Stop and by Start. Each tick handler captures the value current at its Start
    /// and ignores ticks once the value has moved on.
    /// </summary>
    private int _generation;
    private Microsoft.UI.Xaml.DispatcherTimer _timer;

    public ACTTimerCountdown(Action<int> show, Action done)
    {
        _show = show;
        _done = done;
    }

    public bool IsRunning => _countdown.IsRunning;

    public void Start()
    {
        // Stop bumps the counter, and the ++ bumps it again, so the captured value differs from
        // any older handler's. For example, 4 becomes 5 in Stop and 6 in Start, which is the value
        // captured.
        Stop();
        var generation = ++_generation;
        _countdown.Start(ACTClock.NowMs);
        // The first number and beep come at once rather than on the first 50 ms tick.
        _show(_countdown.Number.Value);
        QuadeLia.Views.Tests.PBM.UAVSimulator.Services.SoundManager.Instance.PlayBeep();
        _timer = new Microsoft.UI.Xaml.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50),
        };
        _timer.Tick += (_, _) =>
        {
            if (generation != _generation)
            {
                return;
            }

            // When a tick reports both a start and a number change, the start wins and that number
            // is never shown.
            var events = _countdown.Tick(ACTClock.NowMs, out var started);
            if (started)
            {
                // Stopping before _done ends this timer and bumps the generation first, so if
                // _done restarts the countdown, the new run is not cancelled afterwards.
                Stop();
                _done();
            }
            else if ((events & ACTWinEvents.CountdownNumber) != 0)
            {
                _show(_countdown.Number.Value);
                QuadeLia.Views.Tests.PBM.UAVSimulator.Services.SoundManager.Instance.PlayBeep();
            }
        };
        _timer.Start();
    }

    public void Stop()
    {
        _generation += 1;
        _countdown.Stop();
        _timer?.Stop();
        _timer = null;
    }
}

/// <summary>Until-dismissed pulse ramp for an ACT action's glyph (+/toggle/next).</summary>
internal sealed class ACTPulse
{
    private readonly Microsoft.UI.Xaml.UIElement _target;
    /// <summary>
    /// The direction survives Stop and Start, so a restart carries on the previous ramp from the
    /// element's current opacity.
    /// </summary>
    private bool _fadeIn = true;
    private Microsoft.UI.Xaml.DispatcherTimer _timer;

    public ACTPulse(Microsoft.UI.Xaml.UIElement target)
    {
        _target = target;
    }

    public void Start()
    {
        Stop();
        _timer = new Microsoft.UI.Xaml.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50.0),
        };
        _timer.Tick += (_, _) =>
        {
            // At 0.02 per 50 ms tick, a full sweep from 0.3 to 1.0 takes 35 ticks, about 1.75 s,
            // subject to dispatcher timing.
            var next = _target.Opacity + (_fadeIn ? 0.02 : -0.02);
            // Clamps and reverses at each bound. An opacity starting below 0.3, such as 0, jumps
            // straight to 0.3 on the first tick.
            if (next >= 1.0)
            {
                next = 1.0;
                _fadeIn = false;
            }
            else if (next <= 0.3)
            {
                next = 0.3;
                _fadeIn = true;
            }

            _target.Opacity = next;
        };
        _timer.Start();
    }

    /// <summary>
    /// Opacity is left wherever the ramp stopped; it is not restored.
    /// </summary>
    public void Stop()
    {
        _timer?.Stop();
        _timer = null;
    }
}
