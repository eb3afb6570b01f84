using Microsoft.Xna.Framework;

namespace QuadeLia.Views.Tests.PBM.TISimulator.Models
{
    /// <summary>
    /// Centralized color and size definitions for the Table of Figures Simulator.
    /// </summary>
    public static class TIColors
    {
        public static readonly Color HudTimerOrange = new Color(236, 140, 11);
        public static readonly Color HudTimerRed = new Color(247, 49, 49);
        public static readonly Color MenuGreen = new Color(75, 241, 0);
        /// <summary>
        /// The last argument is alpha. At 150 out of 255 the orientation box and its arrows are
        /// partly see-through.
        /// </summary>
        public static readonly Color OrientationBoxFill = new Color(0, 200, 0, 150);
        public static readonly Color OrientationBoxBorder = new Color(75, 241, 0, 150);
        public static readonly Color OrientationArrowPrimary = new Color(75, 241, 0, 150);
        public static readonly Color OrientationArrowSecondary = new Color(75, 241, 0, 150);

        /// <summary>
        /// Normalized distance of the orientation arrow endpoints from the box edge.
        /// 0.15 means arrows point at 15% beyond the square edge line.
        /// Adjust this value to move arrows closer (lower) or farther (higher) from the square.
        /// </summary>
        public static readonly float OrientationArrowEdgeDistance = 0.15f;

        public static readonly float CompassRowSizeFraction = 0.3f;
        /// <summary>
        /// These size fractions are relative to the compass row. CompassRowBottomSpacing is an
        /// absolute value.
        /// </summary>
        public static readonly float CompassButtonRadiusFraction = 0.6666667f;
        public static readonly float CompassButtonSizeFraction = 0.23255813f;
        public static readonly float CompassRowBottomSpacing = 250f;
        public static readonly float CompassRowHorizontalOffset = 0f;
        public static readonly float FeedbackTransitionSpeed = 2.5f;
        /// <summary>
        /// Practice-mode time limit per question in seconds.
        /// </summary>
        public static readonly float QuestionTimeLimit = 35f;
        /// <summary>
        /// The timer escalates first at the warning threshold (10 s) and then at the critical
        /// threshold (5 s). The warning threshold must stay above the critical one.
        /// </summary>
        public static readonly float TimerWarningThreshold = 10f;
        public static readonly float TimerCriticalThreshold = 5f;
        public static readonly float LearningModeButtonDelay = 0.5f;
        public static readonly float IncorrectAnswerHideAlpha = 0f;
        public static readonly bool ShowReactionTime = true;
        /// <summary>
        /// Duration to display reaction time feedback in seconds.
        /// Matches feedback transition speed for consistency.
        /// </summary>
        public static readonly float ReactionTimeDisplayDuration = FeedbackTransitionSpeed;

        // Results Screen Colors
        public static readonly Color ResultsPassColor = MenuGreen;
        public static readonly Color ResultsFailColor = HudTimerRed;
        public static readonly float ResultsBorderThickness = 4f;
        public static readonly float ResultsCornerRadius = 5f;
        public static readonly float ResultsTitleFontSize = 50f;
        public static readonly float ResultsValueFontSize = 50f;
        public static readonly float ResultsDoneButtonFontSize = 65f;
        public static readonly float ResultsHelpButtonFontSize = 40f;
        public static readonly float ResultsBackgroundAlpha = 0.45f;
        public static readonly float ResultsPanelPadding = 30f;
        public static readonly float ResultsPanelSpacing = 40f;
        public static readonly float ResultsEntranceAnimationDuration = 0.6f;
        public static readonly float ResultsAnimationDelay = 0.2f;
        public static readonly bool ShowDetailedQuestionBreakdown = false;

        // Performance Threshold Constants
        public static readonly double ExcellentPerformanceThreshold = 95.0;
        public static readonly double GoodPerformanceThreshold = 90.0;
        public static readonly double TargetReactionTimeThreshold = 2.5;
    }
}
