/*
 * Computes rectangles and sizes on a fixed 1600x1000 canvas for the simulator screens: game,
 * instructions, menu, help, break, practice results and full results. The three element builders
 * at the top assemble named ACTWinElement lists by calling frame helpers in the nested Game,
 * Instructions and Menu classes. Those helpers rest on the shared scale K, on
 * LineHeight/TextHeight and on a character-count width estimate. Nothing is cached, so every
 * computed property is re-evaluated from constants on each access, and changing one constant moves
 * every rect derived from it. Text extents are estimates rather than measurements, so the frames
 * suit centering and fit checks, not exact glyph bounds.
 */
namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>
/// Layout metrics for the simulator screens, in canvas units.  Values scaled by
/// <see cref="K"/> are derived from the 874x402 design.
/// </summary>
public static class ACTWinLayout
{
	public const double CanvasWidth = 1600;
	public const double CanvasHeight = 1000;
	public const double DesignWidth = 874;
	public const double DesignHeight = 402;
	/// <summary>
	/// The width ratio 1600/874 ≈ 1.83 is smaller than the height ratio 1000/402 ≈ 2.49, and the
	/// 1.4 cap is smaller still, so K evaluates to 1.4. Every "* K" size below is therefore 1.4
	/// times its design value.
	/// </summary>
	public const double MaxK = 1.4;

	/// <summary>Design-to-canvas scale, clamped to <see cref="MaxK"/>.</summary>
	public static double K => Math.Min(Math.Min(CanvasWidth / DesignWidth, CanvasHeight / DesignHeight), MaxK);

	/// <summary>
	/// Horizontal midline (800), used to center the HUD, the question box, hints, titles and cards.
	/// </summary>
	public const double CenterX = CanvasWidth / 2;

	/// <summary>Line height as a multiple of the font size.</summary>
	public const double SegoeLineFactor = 1.33;

	/// <summary>
	/// Returns the larger of the explicit line height and 1.33 × font size, so an explicit value
	/// can only widen spacing, never tighten it. Font 32 gives 42.56, while LineHeight(18, 26)
	/// gives 26 because 18 × 1.33 = 23.94.
	/// </summary>
	public static double LineHeight(double fontSize, double lineHeight = 0) =>
		Math.Max(lineHeight, fontSize * SegoeLineFactor);

	/// <summary>
	/// Multiplies the per-line height by the line count, treating zero or negative counts as one
	/// line, so an empty block still reserves a line.
	/// </summary>
	public static double TextHeight(double fontSize, int lines = 1, double lineHeight = 0) =>
		Math.Max(1, lines) * LineHeight(fontSize, lineHeight);

	/// <summary>Width estimate for layout only (centering, fit checks).</summary>
	public static double EstimatedTextWidth(string text, double fontSize) =>
		(text ?? string.Empty).Length * 0.66 * fontSize;

	/// <summary>
	/// Estimated widths are 0.66 em per character, and null text counts as zero. For example,
	/// "00:00" at font 32 is 5 × 0.66 × 32 = 105.6.
	/// </summary>
	public static List<ACTWinElement> GameElements(int score, bool hints, ACTItemType type, ACTSide? feedbackSide, bool showDelta, int explainLines)
	{
		double timerTextWidth = EstimatedTextWidth("00:00", Game.TimerFont);
		double scoreTextWidth = EstimatedTextWidth(ACTCopy.Score(score), Game.ScoreFont);
		// Both HUD boxes are sized from the estimated text widths and then centered together as
		// one pair.
		var (timerBox, scoreBox) = Game.HudBoxes(timerTextWidth, scoreTextWidth);
		// The six base elements come first in a fixed order, and the optional ones are appended
		// after them in the order delta, hints, badge, explain panel.
		var elements = new List<ACTWinElement>
		{
			new ACTWinElement("back", Game.BackFrame(Game.BackMarginTop)),
			new ACTWinElement("timer box", timerBox),
			new ACTWinElement("score box", scoreBox),
			new ACTWinElement("question box", Game.QuestionBox),
			new ACTWinElement("left box", Game.LeftBox),
			new ACTWinElement("right box", Game.RightBox),
		};
		if (showDelta)
			elements.Add(new ACTWinElement("delta", Game.DeltaFrame(scoreBox)));
		if (hints)
		{
			elements.Add(new ACTWinElement("hint top", Game.HintFrame(ACTCopy.HintTop(type), Game.HintTopY, Game.HintFont)));
			elements.Add(new ACTWinElement("hint bottom", Game.HintFrame(ACTCopy.HintBottom(type), Game.HintBottomY, Game.HintFont)));
		}
		// Only the side that received feedback gets a badge, and its element name is suffixed with
		// that side's raw value.
		if (feedbackSide.HasValue)
			elements.Add(new ACTWinElement("badge " + ACTRawValues.RawValue(feedbackSide.Value), Game.BadgeFrame(feedbackSide.Value)));
		// Zero or negative explainLines omits the panel entirely rather than producing an empty
		// one.
		if (explainLines > 0)
			elements.Add(new ACTWinElement("explain panel", Game.ExplainFrame(explainLines)));
		return elements;
	}

	/// <summary>
	/// The colors flag only selects the page's strings, which change the estimated widths of the
	/// title and labels. ruleLines sets the rule block height, which in turn pushes the button
	/// down.
	/// </summary>
	public static List<ACTWinElement> InstructionElements(bool colors, int ruleLines)
	{
		string title = colors ? "HOW TO ANSWER · COLOR ITEMS · 1 OF 2" : "HOW TO ANSWER · ARROW ITEMS · 2 OF 2";
		string hintTop = colors ? "THE WORD IS PRINTED IN RED INK" : "THE END ARROWS POINT RIGHT";
		string hintBottom = colors ? "PICK THE WORD THAT SAYS RED (IGNORE ITS INK)" : "PICK THE MIDDLE ARROW THAT POINTS RIGHT";
		string leftLabel = colors ? "WRONG: IT SAYS BLUE" : "CORRECT: MIDDLE POINTS RIGHT";
		string rightLabel = colors ? "CORRECT: IT SAYS RED" : "WRONG: MIDDLE POINTS LEFT";
		// Each label is centered on its answer box's MidX. Its center Y is LabelTop plus half the
		// label height, so the label's top edge sits exactly on LabelTop.
		double labelHeight = TextHeight(Instructions.LabelFont);
		return new List<ACTWinElement>
		{
			new ACTWinElement("back", Game.BackFrame(Game.BackMarginTop)),
			new ACTWinElement("title", ACTWinRect.Centered(
				CenterX,
				Instructions.TitleCenterY,
				EstimatedTextWidth(title, Instructions.TitleFont),
				TextHeight(Instructions.TitleFont))),
			new ACTWinElement("hint top", Game.HintFrame(hintTop, Instructions.HintTopY, Instructions.HintFont)),
			new ACTWinElement("question box", Game.QuestionBox),
			new ACTWinElement("hint bottom", Game.HintFrame(hintBottom, Instructions.HintBottomY, Instructions.HintFont)),
			new ACTWinElement("left box", Game.LeftBox),
			new ACTWinElement("right box", Game.RightBox),
			new ACTWinElement("badge left", Game.BadgeFrame(ACTSide.Left)),
			new ACTWinElement("badge right", Game.BadgeFrame(ACTSide.Right)),
			new ACTWinElement("label left", ACTWinRect.Centered(
				Game.LeftBox.MidX,
				Instructions.LabelTop + labelHeight / 2,
				EstimatedTextWidth(leftLabel, Instructions.LabelFont),
				labelHeight)),
			new ACTWinElement("label right", ACTWinRect.Centered(
				Game.RightBox.MidX,
				Instructions.LabelTop + labelHeight / 2,
				EstimatedTextWidth(rightLabel, Instructions.LabelFont),
				labelHeight)),
			new ACTWinElement("rule", new ACTWinRect(
				Instructions.RuleX,
				Instructions.RuleTop,
				Instructions.RuleWidth,
				TextHeight(Instructions.RuleFont, ruleLines, Instructions.RuleLine))),
			new ACTWinElement("button", Instructions.ButtonFrame(ruleLines)),
		};
	}

	public static List<ACTWinElement> MenuElements()
	{
		// The time block is as wide as the wider of its two lines, the value and the caption.
		double timeWidth = Math.Max(
			EstimatedTextWidth(ACTCopy.FullTime(90, 2), Menu.TimeValueFont),
			EstimatedTextWidth("Two Attempts", Menu.TimeCaptionFont));
		// "?" at font 65 estimates to 42.9, plus 22 of padding, giving 64.9. The help button's
		// right edge then sits HelpRight (120) from the canvas edge, at X = 1415.1.
		double helpWidth = EstimatedTextWidth("?", Game.BackFont) + 2 * Game.ButtonPadX;
		return new List<ACTWinElement>
		{
			new ACTWinElement("back", Game.BackFrame(Menu.BackMarginTop)),
			new ACTWinElement("help", new ACTWinRect(
				CanvasWidth - Menu.HelpRight - helpWidth,
				Menu.HelpTop,
				helpWidth,
				TextHeight(Game.BackFont) + 2 * Game.ButtonPadY)),
			new ACTWinElement("full screen", Menu.FullScreenButton),
			new ACTWinElement("report", Menu.ReportButton),
			new ACTWinElement("mode chip", Menu.ChipFrame(Menu.LeftX, Menu.ModeChipY)),
			new ACTWinElement("mode label", Menu.LeftLabel(Menu.ModeChipY, Menu.ModeLabelWidth)),
			new ACTWinElement("types chip", Menu.ChipFrame(Menu.LeftX, Menu.TypesChipY)),
			new ACTWinElement("types label", Menu.LeftLabel(Menu.TypesChipY, Menu.TypesLabelWidth)),
			new ACTWinElement("plus chip", Menu.ChipFrame(Menu.LeftX, Menu.PlusChipY)),
			new ACTWinElement("minus chip", Menu.ChipFrame(Menu.LeftX, Menu.MinusChipY)),
			new ACTWinElement("time text", new ACTWinRect(Menu.TimeX, Menu.TimeBlockTop, timeWidth, Menu.TimeBlockHeight)),
			new ACTWinElement("hints chip", Menu.ChipFrame(Menu.RightChipX, Menu.HintsChipY)),
			new ACTWinElement("hints label", Menu.RightLabel(Menu.HintsChipY, Menu.HintsLabelWidth)),
			new ACTWinElement("explain chip", Menu.ChipFrame(Menu.RightChipX, Menu.ExplainChipY)),
			new ACTWinElement("explain label", Menu.RightLabel(Menu.ExplainChipY, Menu.ExplainLabelWidth)),
			new ACTWinElement("exam card", Menu.ExamCardFrame),
			new ACTWinElement("tap to start", ACTWinRect.Centered(
				CenterX,
				Menu.TapToStartTop + TextHeight(Menu.TapToStartFont) / 2,
				EstimatedTextWidth("Tap to Start!", Menu.TapToStartFont),
				TextHeight(Menu.TapToStartFont))),
		};
	}

	public static class Colors
	{
		/// <summary>
		/// Green60, CellFrame and the Dialog* entries share Green's low 24 bits (4BF100) and differ
		/// only in the top byte.
		/// </summary>
		public const uint Green = 0xFF4BF100;
		public const uint Green60 = 0x994BF100;
		public const uint TimerGreen = 0xCC42FF43;
		public const uint Orange = 0xFFEC8C0B;
		public const uint TimerRed = 0xFFF73131;
		public const uint Red = 0xFFC91600;
		public const uint Gold = 0xFFE6C227;
		public const uint BoxLine = 0xFFF2F4F7;
		public const uint InkRed = 0xFFF0262E;
		public const uint InkBlue = 0xFF4F5DFF;
		public const uint InkGreen = 0xFF3DDC84;
		public const uint InkYellow = 0xFFFFD60A;
		public const uint ExplainFill = 0xF20B0B0B;
		public const uint White = 0xFFFFFFFF;
		public const uint Black = 0xFF000000;
		public const uint CountdownOverlay = 0xCC000000;
		public const uint HelpScrim = 0x80000000;
		public const uint ExamCardFill = 0xC0000000;
		public const uint CellFrame = 0x544BF100;
		public const uint DialogSurface = 0xFF0D0D0D;
		public const uint DialogBorder = 0x804BF100;
		public const uint DialogSeparator = 0x1F4BF100;
		public const uint DialogButtonFill = 0x1F4BF100;
		public const uint DialogButtonBorder = 0x664BF100;
		public const uint DialogAccent = 0x334BF100;
		public const uint DialogBodyFill = 0xFF1A1A1A;
		public const uint BreakBorder = 0xFF6A6A6A;
		public const uint BreakFill = 0x14000000;

		/// <summary>
		/// Any value other than Red, Blue or Green falls through to InkYellow.
		/// </summary>
		public static uint Ink(ACTColorName color) => color switch
		{
			ACTColorName.Red => InkRed,
			ACTColorName.Blue => InkBlue,
			ACTColorName.Green => InkGreen,
			_ => InkYellow,
		};

		/// <summary>
		/// At 30 seconds or fewer the timer is red, at 60 or more it is green, and from 31 to 59 it
		/// is orange. For example, 45 gives Orange, 30 gives TimerRed and 60 gives TimerGreen.
		/// </summary>
		public static uint Timer(int seconds) => seconds <= 30
			? TimerRed
			: seconds >= 60 ? TimerGreen : Orange;
	}

	public static class Game
	{
		public const double BackFont = 65;
		public const double BackMarginLeft = 20;
		public const double BackMarginTop = 5;
		public const double ButtonPadX = 11;
		public const double ButtonPadY = 5;

		/// <summary>
		/// "Back" at font 65 gives 171.6 + 22 = 193.6 wide and 86.45 + 10 = 96.45 tall. Only the
		/// top margin varies: 5 on the game and instruction screens, 20 on the menu.
		/// </summary>
		public static ACTWinRect BackFrame(double marginTop) => new(
			BackMarginLeft,
			marginTop,
			EstimatedTextWidth("Back", BackFont) + 2 * ButtonPadX,
			TextHeight(BackFont) + 2 * ButtonPadY);

		public const double HudTop = 4;
		public const double HudBoxHeight = 56.56;
		public const double HudBorder = 2;
		public const double HudRadius = 5;
		public const double HudPadX = 10;
		public const double HudPadY = 5;
		public const double HudGap = 16;
		public const double TimerFont = 32;
		public const double ScoreFont = 28;
		public const double ScoreMinWidth = 80;

		/// <summary>
		/// Equals HudTop + HudBoxHeight / 2 = 4 + 28.28, the vertical midline of both HUD boxes.
		/// </summary>
		public static double HudCenterY => 32.28;

		public static (ACTWinRect Timer, ACTWinRect Score) HudBoxes(double timerTextWidth, double scoreTextWidth)
		{
			// Padding and border are added on both sides, so a 105.6 timer text gives a box 105.6
			// + 24 = 129.6 wide.
			double timerWidth = timerTextWidth + 2 * (HudPadX + HudBorder);
			// The score text width is floored at 80 so short scores do not shrink the box below
			// 104.
			double scoreWidth = Math.Max(ScoreMinWidth, scoreTextWidth) + 2 * (HudPadX + HudBorder);
			// Centers the timer + gap + score run on the canvas. With widths 129.6 and 104 the run
			// is 249.6, so startX = 800 − 124.8 = 675.2.
			double startX = CenterX - (timerWidth + HudGap + scoreWidth) / 2;
			return (
				new ACTWinRect(startX, HudTop, timerWidth, HudBoxHeight),
				new ACTWinRect(startX + timerWidth + HudGap, HudTop, scoreWidth, HudBoxHeight));
		}

		public const double DeltaFont = 22.4;
		public const double DeltaGap = 12.3;
		public const double DeltaShowMs = 600;
		public const double DeltaFadeMs = 250;

		/// <summary>
		/// Placed DeltaGap to the right of the score box and vertically centered on the HUD
		/// midline. "+1" at font 22.4 estimates to 29.568 wide.
		/// </summary>
		public static ACTWinRect DeltaFrame(ACTWinRect scoreBox) => new(
			scoreBox.Right + DeltaGap,
			HudCenterY - TextHeight(DeltaFont) / 2,
			EstimatedTextWidth("+1", DeltaFont),
			TextHeight(DeltaFont));

		public const double QuestionTop = 180;
		public static double QuestionWidth => 280 * K;
		public static double BoxHeight => 82 * K;
		public static double AnswerWidth => 250 * K;
		public static double AnswerGap => 30 * K;

		/// <summary>
		/// At K 1.4 this is 392 × 114.8, with its left edge at X = 604 and its top at 180.
		/// </summary>
		public static ACTWinRect QuestionBox => new(
			CenterX - QuestionWidth / 2, QuestionTop, QuestionWidth, BoxHeight);

		/// <summary>
		/// TimerFont is reused here as a scaled spacing: 180 + 114.8 + 32 × 1.4 gives AnswerTop =
		/// 339.6.
		/// </summary>
		public static double AnswerTop => QuestionTop + BoxHeight + TimerFont * K;

		/// <summary>
		/// The two 350-wide answer boxes flank a 42-wide gap around the center, so LeftBox starts
		/// at X = 429 and RightBox at X = 821.
		/// </summary>
		public static ACTWinRect LeftBox => new(
			CenterX - AnswerGap / 2 - AnswerWidth, AnswerTop, AnswerWidth, BoxHeight);

		public static ACTWinRect RightBox => new(
			CenterX + AnswerGap / 2, AnswerTop, AnswerWidth, BoxHeight);

		public static ACTWinRect Box(ACTSide side) => side == ACTSide.Left ? LeftBox : RightBox;
		public static double BoxStroke => 3 * K;
		public static double FeedbackStroke => 5 * K;
		public static double GlowBlur => 3.5 * K;
		public static double WordFontTop => 42 * K;
		public static double WordFontAnswer => 38 * K;
		public static double ArrowWidth => 26 * K;
		public static double ArrowHeight => 30 * K;
		public static double ArrowGap => 9 * K;
		public static double ArrowStroke => 2.5 * K;

		public static List<ACTWinRect> ArrowFrames(ACTWinRect box, int count)
		{
			// The total run is the arrow widths plus the gaps between them. Five arrows give 5 ×
			// 36.4 + 4 × 12.6 = 232.4, and the run is centered in the box both ways.
			double run = count * ArrowWidth + (count - 1) * ArrowGap;
			double originX = box.X + (box.W - run) / 2;
			double originY = box.Y + (box.H - ArrowHeight) / 2;
			var rects = new List<ACTWinRect>();
			// A count of zero or less skips the loop and returns an empty list.
			for (int i = 0; i < count; i++)
				rects.Add(new ACTWinRect(originX + i * (ArrowWidth + ArrowGap), originY, ArrowWidth, ArrowHeight));
			return rects;
		}

		/// <summary>
		/// These evaluate to 15.4 for the hint font, 154.8 for the top hint and 310.2 for the
		/// bottom hint. The constants ButtonPadX and HudPadX are reused below purely as numbers (11
		/// and 10).
		/// </summary>
		public static double HintFont => ButtonPadX * K;
		public static double HintTopY => QuestionTop - 18 * K;
		public static double HintBottomY => QuestionTop + 93 * K;

		/// <summary>
		/// The center Y is top plus half the text height, so the frame's top edge lands on the
		/// given top.
		/// </summary>
		public static ACTWinRect HintFrame(string text, double top, double fontSize) => ACTWinRect.Centered(
			CenterX,
			top + TextHeight(fontSize) / 2,
			EstimatedTextWidth(text, fontSize),
			TextHeight(fontSize));

		public static double BadgeDiameter => 30 * K;
		public static double BadgeGlyph => 15 * K;

		public static ACTWinRect BadgeFrame(ACTSide side)
		{
			var box = Box(side);
			// The badge's center sits on the outer vertical edge of its box at mid-height, so the
			// badge straddles that edge. Its diameter is 42 at K 1.4.
			double centerX = side == ACTSide.Left ? box.X : box.Right;
			return ACTWinRect.Centered(centerX, box.MidY, BadgeDiameter, BadgeDiameter);
		}

		public static double ExplainX => LeftBox.X;
		/// <summary>
		/// The panel spans from the left box's left edge to the right box's right edge (1171 − 429
		/// = 742 wide). It starts 14 below the answer boxes, at 468.4.
		/// </summary>
		public static double ExplainWidth => RightBox.Right - LeftBox.X;
		public static double ExplainTop => LeftBox.Bottom + HudPadX * K;
		public static double ExplainBorder => 2 * K;
		public static double ExplainRadius => HudPadX * K;
		public static double ExplainHeadFont => ButtonPadX * K;
		public static double ExplainTagFont => HudPadX * K;
		public static double ExplainSideInset => 14 * K;
		public static double ExplainBodyFont => 13 * K;
		public static double ExplainBodyLine => 17 * K;
		public static double ExplainContinueFont => HudPadX * K;
		public static double ExplainHeadTop => HudPadX * K;
		public static double ExplainBodyTop => ScoreFont * K;
		public static double ExplainContinueGap => 8 * K;
		/// <summary>
		/// Subtracting the continue text height makes that line plus this pad always total 22 × K
		/// (30.8).
		/// </summary>
		public static double ExplainBottomPad => 22 * K - TextHeight(ExplainContinueFont);
		public static double ExplainBodyWidth => ExplainWidth - 2 * ExplainSideInset;

		/// <summary>
		/// The body line height is max(23.8, 18.2 × 1.33) = 24.206, so the font factor wins. Two
		/// lines give 39.2 + 48.412 + 11.2 + 18.62 + 12.18 = 129.612.
		/// </summary>
		public static double ExplainHeight(int lines) =>
			ExplainBodyTop
			+ TextHeight(ExplainBodyFont, lines, ExplainBodyLine)
			+ ExplainContinueGap
			+ TextHeight(ExplainContinueFont)
			+ ExplainBottomPad;

		public static ACTWinRect ExplainFrame(int lines) => new(
			ExplainX, ExplainTop, ExplainWidth, ExplainHeight(lines));

		public const double CountdownFont = 70;
		public const double CountdownCenterY = 500;
	}

	public static class Instructions
	{
		public const double TitleCenterY = 83.3;
		public static double TitleFont => 16 * K;
		public static double HintFont => 11.5 * K;
		/// <summary>
		/// Evaluates to 152, which is 2.8 higher than the game screen's top hint, while the bottom
		/// hint is shared with the game screen.
		/// </summary>
		public static double HintTopY => Game.QuestionTop - 20 * K;
		public static double HintBottomY => Game.HintBottomY;
		public static double LabelFont => 10.5 * K;
		/// <summary>
		/// Sits 11.2 below the answer boxes' bottom edge (454.4), at 465.6.
		/// </summary>
		public static double LabelTop => Game.LeftBox.Bottom + 8 * K;
		public static double RuleFont => 12.5 * K;
		public static double RuleLine => 16 * K;
		public static double RuleWidth => 446 * K;
		public static double RuleX => CenterX - RuleWidth / 2;
		/// <summary>
		/// Starts at 496.4, below the labels. The rule's line height is max(22.4, 17.5 × 1.33) =
		/// 23.275.
		/// </summary>
		public static double RuleTop => Game.LeftBox.Bottom + 30 * K;
		public static double ButtonWidth => 120 * K;
		public static double ButtonHeight => 38 * K;
		public static double ButtonStroke => 3 * K;
		public static double ButtonRadius => 7 * K;
		public static double ButtonFont => 16 * K;
		public static double ButtonGap => 14 * K;
		/// <summary>
		/// The button follows the rule text by ButtonGap. Three rule lines give 496.4 + 69.825 +
		/// 19.6 = 585.825.
		/// </summary>
		public static double ButtonTop(int ruleLines) =>
			RuleTop + TextHeight(RuleFont, ruleLines, RuleLine) + ButtonGap;

		public static ACTWinRect ButtonFrame(int ruleLines) => new(
			CenterX - ButtonWidth / 2, ButtonTop(ruleLines), ButtonWidth, ButtonHeight);

		public const double PageInputDelayMs = 350;
	}

	public static class Menu
	{
		public const double BackMarginLeft = 20;
		public const double BackMarginTop = 20;
		public const double HelpRight = 120;
		public const double HelpTop = 20;
		public const double Chip = 72;
		public const double LeftX = 100;
		/// <summary>
		/// The left chip rows are 107 apart. The right column reuses the first two Y values, so
		/// those rows align across the screen.
		/// </summary>
		public const double ModeChipY = 162.5;
		public const double TypesChipY = 269.5;
		public const double PlusChipY = 376.5;
		public const double MinusChipY = 483.5;
		public const double RightChipX = 1428;
		public const double HintsChipY = 162.5;
		public const double ExplainChipY = 269.5;
		public const double LabelHeight = 60;
		public const double LeftLabelGap = 10;
		public const double RightLabelGap = 8;
		public const double ModeLabelWidth = 206.11111111111111;
		public const double TypesLabelWidth = 272.7777777777778;
		public const double HintsLabelWidth = 180.83333333333334;
		public const double ExplainLabelWidth = 231.1111111111111;

		public static ACTWinRect ChipFrame(double x, double y) => new(x, y, Chip, Chip);

		/// <summary>
		/// A left label starts 10 past the 72-wide chip at X = 100, which puts it at X = 182. Its
		/// top is chipY + 36 − 30, so the mode label's top is 168.5.
		/// </summary>
		public static ACTWinRect LeftLabel(double chipY, double width) =>
			new(LeftX + Chip + LeftLabelGap, chipY + 36 - ExamTitleFont, width, LabelHeight);

		/// <summary>
		/// A right label's right edge stops 8 before the chip at X = 1428. A 180.83-wide label
		/// therefore starts near X = 1239.17.
		/// </summary>
		public static ACTWinRect RightLabel(double chipY, double width) =>
			new(RightChipX - width - RightLabelGap, chipY + 36 - ExamTitleFont, width, LabelHeight);

		public const double TimeX = 185;
		public const double TimeCenterY = 466;
		public const double TimeValueFont = 32;
		public const double TimeCaptionFont = 18;
		public const double TimeCaptionGap = 5;

		/// <summary>
		/// The value line (42.56), the gap (5) and the caption line (23.94) total 71.5. The block
		/// is centered on Y = 466, so its top is 430.25.
		/// </summary>
		public static double TimeBlockHeight =>
			TextHeight(TimeValueFont) + TimeCaptionGap + TextHeight(TimeCaptionFont);

		public static double TimeBlockTop => TimeCenterY - TimeBlockHeight / 2;

		public const double ExamCardMaxWidth = 520;
		public const double ExamCardSlotTop = 40;
		public const double ExamCardSlotBottom = 180;
		public const double ExamCardPadding = 20;
		public const double ExamCardRadius = 18;
		public const double ExamCardBorder = 3;
		public const double ExamCardSpacing = 12;
		public const double ExamTitleFont = 30;
		public const double ExamBodyFont = 18;
		public const double ExamBodyLine = 26;
		public static double ExamCardCenterY => 430;

		public static ACTWinRect ExamCardFrame
		{
			get
			{
				// The border and padding on both sides (46), the title line (39.9), the spacing
				// (12) and four body lines of max(26, 23.94) add up to 201.9. The frame is
				// centered at (800, 430) with a fixed width of 507.9.
				double height = 2 * (ExamCardPadding + ExamCardBorder) + TextHeight(ExamTitleFont) + ExamCardSpacing
					+ 4 * LineHeight(ExamBodyFont, ExamBodyLine);
				return ACTWinRect.Centered(CenterX, ExamCardCenterY, 507.9, height);
			}
		}

		public const double TapToStartFont = 50;
		public const double TapToStartBottomMargin = 100;
		/// <summary>
		/// 1000 − 100 − 66.5 = 833.5. The menu builder centers the text half a line below this, so
		/// its bottom edge sits 100 above the canvas bottom.
		/// </summary>
		public static double TapToStartTop => CanvasHeight - TapToStartBottomMargin - TextHeight(TapToStartFont);

		public const double FullDimOpacity = 0.4;
		public const double CountdownFont = 70;
		public const double PulseMin = 0.3;
		public const double PulseStep = 0.02;
		public const double PulseIntervalMs = 50;
		public static readonly ACTWinRect FullScreenButton = new(1350, 40, 60, 60);
		public static readonly ACTWinRect ReportButton = new(1510, 40, 60, 60);
	}

	public static class Help
	{
		public const double ContainerMaxWidth = 1400;
		public const double ContainerMaxHeight = 900;
		public const double ContainerMarginLeft = 165;
		public const double ContainerMarginTop = 60;

		public static ACTWinRect Container => new(
			182.5,
			80,
			ContainerMaxWidth,
			ContainerMaxHeight);

		public const double ListPadding = 10;
		public const double SectionSpacing = 30;
		public const double TopSpacer = 5;

		/// <summary>
		/// Prefixes each entry with "• " and separates entries with a blank line, so ["A", "B"]
		/// becomes "• A\n\n• B".
		/// </summary>
		public static string Body(IEnumerable<string> bullets) =>
			string.Join("\n\n", Bulleted(bullets));

		private static IEnumerable<string> Bulleted(IEnumerable<string> bullets)
		{
			// A null sequence yields no bullets, so Body returns an empty string.
			foreach (string bullet in bullets ?? [])
				yield return "• " + bullet;
		}
	}

	public static class Break
	{
		public const double CardWidth = 1000;
		public const double Border = 2;
		public const double Radius = 10;
		public const double PadX = 56;
		public const double PadY = 40;
		public const double Spacing = 28;
		public const double NextFont = 40;
		public const double AttemptFont = 34;
		public const double TapFont = 60;
		public const double TapMarginTop = 36;
		public const double CountdownFont = 96;

		/// <summary>
		/// The literal 84 equals 2 × (PadY + Border). The total is 84 + 53.2 + 28 + 45.22 + 28 + 36
		/// + 79.8 = 354.22, and the card is centered at (800, 500).
		/// </summary>
		public static double CardHeight =>
			84 + TextHeight(NextFont) + Spacing
			+ TextHeight(AttemptFont) + Spacing
			+ TapMarginTop + TextHeight(TapFont);

		public static ACTWinRect CardFrame => ACTWinRect.Centered(
			CenterX, 500, CardWidth, CardHeight);
	}

	public static class PracticeResults
	{
		public const double HeaderRowHeight = 80;
		public const double HelpButtonSize = 60;
		public const double HelpButtonRight = 40;
		public const double HelpFont = 40;
		public const double DoneFont = 50;
		public const double DoneBottomMargin = 40;
		public const double RowMargin = 40;
		public const double ColumnGap = 40;
		public const double BoxBorder = 4;
		public const double BoxRadius = 5;
		public const double BoxPadX = 30;
		public const double BoxPadY = 20;
		public const double BoxMinWidth = 200;
		public const double LabelFont = 30;
		public const double ValueFont = 30;
		public const double ValueGap = 10;
		public const double CountsTop = 586.6;
		public const double SettingsTop = 620.2;
		public const double TargetsTop = 653.8;

		/// <summary>
		/// The Done text ends 40 above the bottom: its top is 893.5 and its center is 926.75.
		/// </summary>
		public static double DoneTop => CanvasHeight - DoneBottomMargin - TextHeight(DoneFont);
		public static double DoneCenterY => DoneTop + TextHeight(DoneFont) / 2;
		public static double BoxRowTop => HeaderRowHeight + RowMargin;
		public static double BoxRowBottom => DoneTop - RowMargin;
		/// <summary>
		/// The box row runs between 120 and 853.5, so the boxes center at Y = 486.75.
		/// </summary>
		public static double BoxCenterY => (BoxRowTop + BoxRowBottom) / 2;

		/// <summary>
		/// Evaluates to 40 + 8 + 39.9 + 10 + 39.9 = 137.8.
		/// </summary>
		public static double BoxHeight =>
			2 * BoxPadY + 2 * BoxBorder + TextHeight(LabelFont) + ValueGap + TextHeight(ValueFont);

		public static double ColumnCenterX(int column)
		{
			// Three equal columns of 480 share the width inside the margins and gaps. Columns 0, 1
			// and 2 center at 280, 800 and 1320, and other indexes extrapolate the same spacing
			// without a range check.
			double columnWidth = (CanvasWidth - 2 * RowMargin - 2 * ColumnGap) / 3;
			return RowMargin + column * (columnWidth + ColumnGap) + columnWidth / 2;
		}

		/// <summary>
		/// Text plus padding and border is floored at 200, so a 100-wide text gives 168, which is
		/// raised to 200.
		/// </summary>
		public static double BoxWidth(double widestText) =>
			Math.Max(BoxMinWidth, widestText + 2 * BoxPadX + 2 * BoxBorder);

		public static double CountsFont => 13 * K;
		public static double SmallFont => 11.5 * K;
	}

	public static class FullResults
	{
		public const double HeaderTop = 50;
		public const double HeaderHeight = 100;
		public const double ButtonFont = 65;
		public const double DoneLeft = 100;
		public const double HelpRight = 100;
		public const double TitleFont = 42;
		public const double DividerY = 150;
		public const double DividerHeight = 3;
		public const double CardsTop = 195;
		public const double ScrollWidth = 1400;
		public const double ScrollMaxHeight = 790;
		public const double CardsWidth = 1200;
		/// <summary>
		/// Centers the 1200-wide card column, giving X = 200.
		/// </summary>
		public static double CardsX => (CanvasWidth - CardsWidth) / 2;
		public const double CardSpacing = 28;
		public const double CardBorder = 4;
		public const double CardRadius = 6;
		public const double CardPadX = 32;
		public const double CardPadY = 28;
		public const double CardMinHeight = 120;
		public const double AttemptFont = 36;
		public const double ScoreFont = 27;
		public const double RightWrongFont = 22;
		public const double ScoreGap = 10.3;
		public const double RightWrongGap = 7.8;
		public const double MetricValueFont = 72;
		public const double MetricLabelFont = 18;
		public const double MetricLabelGap = 2.6;
		public const double MetricSlotWidth = 300;
		public const double StatusFont = 36;
		public const double ReasonFont = 19.4;
		public const double ReasonGap = 12.9;
		public const double FooterFont = 19.4;
		public const double FooterExtraTop = 5.2;

		/// <summary>
		/// Index 0 maps to 200 + 1200 × 330 / 928 ≈ 626.72. Every other index maps to the 610
		/// position, ≈ 988.79.
		/// </summary>
		public static double MetricCenterX(int index) =>
			CardsX + CardsWidth * (index == 0 ? 330.0 : 610.0) / 928;

		public static double ContentLeft => CardsX + CardBorder + CardPadX;
		public static double ContentRight => CardsX + CardsWidth - CardBorder - CardPadX;

		public static double LeftBlockHeight =>
			TextHeight(AttemptFont)
			+ ScoreGap + TextHeight(ScoreFont)
			+ RightWrongGap + TextHeight(RightWrongFont);

		public static double MetricHeight =>
			TextHeight(MetricValueFont) + MetricLabelGap + TextHeight(MetricLabelFont);

		/// <summary>
		/// The left block (≈131.15) is taller than the metric block (122.3). Adding 64 of padding
		/// and border gives 195.15, which is above the 120 floor.
		/// </summary>
		public static double CardHeight => Math.Max(CardMinHeight, Math.Max(LeftBlockHeight, MetricHeight) + 2 * (CardPadY + CardBorder));

		/// <summary>
		/// Cards stack downward with a pitch of CardHeight + CardSpacing, so card 1's top is 195 +
		/// 223.15 = 418.15.
		/// </summary>
		public static ACTWinRect CardFrame(int index) => new(
			CardsX, CardsTop + index * (CardHeight + CardSpacing), CardsWidth, CardHeight);

		/// <summary>
		/// The footer starts after every card and its trailing spacing. Two cards give 195 + 2 ×
		/// 223.15 + 5.2 = 646.5.
		/// </summary>
		public static double FooterTop(int cards) =>
			CardsTop + cards * CardHeight + cards * CardSpacing + FooterExtraTop;
	}

	public static class Cell
	{
		public const double FrameInset = 10;
		public const double FrameRadius = 6;
		public const double FrameThickness = 1;
		public const double AdvisoryFont = 16;
		public const double AdvisoryGap = 10;
		public const double AdvisoryMaxWidth = 300;
	}

	public static class ResultsHelp
	{
		/// <summary>
		/// Top and Width take the same values as FullResults.CardsTop and CardsWidth, and MaxHeight
		/// matches its ScrollMaxHeight.
		/// </summary>
		public const double Top = 195;
		public const double Width = 1200;
		public const double MaxHeight = 790;
		public const double SectionSpacing = 30;
	}
}
