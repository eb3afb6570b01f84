using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine
{
    /// <summary>
    /// <para>ACT Colors‑Arrows Simulator — the domain model.</para>
    ///
    /// <para>This side owns what a test item <em>is</em> — three alternatives,
    /// one correct — and how its values are reported.</para>
    /// </summary>
    public enum ACTItemType { Color, Arrow }

    public enum ACTSide { Left, Right }

    public enum ACTDirection { Left, Right }

    public enum ACTColorName { Red, Blue, Green, Yellow }

    public enum ACTItemTypesSetting
    {
        Arrows,        // only arrow items
        Mixed,         // both item types
        Colors,        // colour items only
    }

    public enum ACTMode { Practice, Full }

    public static class ACTRawValues
    {
        public static string RawValue(this ACTItemType value) => value == ACTItemType.Color ? "color" : "arrow";
        public static string RawValue(this ACTSide value) => value == ACTSide.Left ? "left" : "right";
        public static string RawValue(this ACTDirection value) => value == ACTDirection.Left ? "left" : "right";

        /// <summary>
        /// Any value outside the four named colours reports as "yellow".
        /// </summary>
        public static string RawValue(this ACTColorName value) => value switch
        {
            ACTColorName.Red => "red",
            ACTColorName.Blue => "blue",
            ACTColorName.Green => "green",
            _ => "yellow",
        };

        /// <summary>
        /// Any value outside Mixed and Colors reports as "arrows".
        /// </summary>
        public static string RawValue(this ACTItemTypesSetting value) => value switch
        {
            ACTItemTypesSetting.Mixed => "mixed",
            ACTItemTypesSetting.Colors => "colors",
            _ => "arrows",
        };

        public static string RawValue(this ACTMode value) => value == ACTMode.Practice ? "practice" : "full";

        /// <summary>
        /// These parsers are exact and case-sensitive; unknown text gives null rather than a
        /// default value.
        /// </summary>
        public static ACTItemType? ToItemType(string raw) => raw switch { "color" => ACTItemType.Color, "arrow" => ACTItemType.Arrow, _ => null };
        public static ACTSide? ToSide(string raw) => raw switch { "left" => ACTSide.Left, "right" => ACTSide.Right, _ => null };

        public static ACTColorName? ToColorName(string raw) => raw switch
        {
            "red" => ACTColorName.Red,
            "blue" => ACTColorName.Blue,
            "green" => ACTColorName.Green,
            "yellow" => ACTColorName.Yellow,
            _ => null,
        };

        public static ACTItemTypesSetting? ToItemTypesSetting(string raw) => raw switch
        {
            "mixed" => ACTItemTypesSetting.Mixed,
            "colors" => ACTItemTypesSetting.Colors,
            "arrows" => ACTItemTypesSetting.Arrows,
            _ => null,
        };

        public static ACTMode? ToMode(string raw) => raw switch { "practice" => ACTMode.Practice, "full" => ACTMode.Full, _ => null };

        public static ACTSide Opposite(this ACTSide value) => value == ACTSide.Left ? ACTSide.Right : ACTSide.Left;
        public static ACTDirection Flipped(this ACTDirection value) => value == ACTDirection.Left ? ACTDirection.Right : ACTDirection.Left;
        /// <summary>
        /// The shown word is the raw value in capitals, for example "RED".
        /// </summary>
        public static string Word(this ACTColorName value) => value.RawValue().ToUpperInvariant();

        /// <summary>
        /// Colour-only runs top out at level 4, while arrows and mixed runs go to level 5.
        /// </summary>
        public static int MaxLevel(this ACTItemTypesSetting value) => value == ACTItemTypesSetting.Colors
            ? 4
            : 5;
    }

    /// <summary>What one alternative shows: a colour word in an ink colour,
    /// or a row of arrows.</summary>
    public sealed class ACTStimulus : System.IEquatable<ACTStimulus>
    {
        private readonly ACTColorName _word;
        private readonly ACTColorName _ink;
        private readonly ACTDirection[] _arrows;

        private ACTStimulus(ACTColorName word, ACTColorName ink) { _word = word; _ink = ink; }
        private ACTStimulus(ACTDirection[] arrows) { _arrows = arrows; }

        public static ACTStimulus ColorWord(ACTColorName word, ACTColorName ink) => new(word, ink);
        public static ACTStimulus Arrows(params IEnumerable<ACTDirection> row) => new(row.ToArray());

        /// <summary>
        /// A stimulus is an arrow row exactly when it was built with an array; a colour word never
        /// has one.
        /// </summary>
        public bool IsColorWord => _arrows == null;
        public ACTColorName? ColorWordName => IsColorWord ? _word : null;
        public ACTColorName? InkColor => IsColorWord ? _ink : null;
        public IReadOnlyList<ACTDirection> ArrowRow => _arrows;

        public bool Equals(ACTStimulus other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (other is null || IsColorWord != other.IsColorWord) return false;
            // Arrow rows compare element by element in order, so two rows of the same length with
            // a different order differ.
            return IsColorWord ? (_word == other._word && _ink == other._ink) : _arrows.SequenceEqual(other._arrows);
        }

        public override bool Equals(object obj) => Equals(obj as ACTStimulus);

        /// <summary>
        /// Hashes follow the same fields that Equals compares, so equal stimuli hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            if (IsColorWord) return System.HashCode.Combine(_word, _ink);
            var h = new System.HashCode();
            foreach (var d in _arrows) h.Add(d);
            return h.ToHashCode();
        }

        /// <summary>
        /// A null stimulus equals only another null.
        /// </summary>
        public static bool operator ==(ACTStimulus left, ACTStimulus right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(ACTStimulus left, ACTStimulus right) => !(left == right);
    }

    /// <summary>
    /// <para>One test item: a top stimulus and two alternatives, exactly one
    /// of them correct.</para>
    ///
    /// <para>Value semantics because an item is <em>data</em>.</para>
    /// </summary>
    public sealed record ACTItem(
        ACTItemType Type,
        int Level,
        ACTStimulus Top,
        ACTStimulus Left,
        ACTStimulus Right,
        ACTSide CorrectSide)
    {
        /// <summary>Whether the given side is the correct one.</summary>
        public bool IsCorrect(ACTSide side) => side == CorrectSide;

        /// <summary>
        /// True when the stimuli match colour for colour and arrow for arrow —
        /// by value, not by reference: an item equal to another in a different
        /// instance looks the same.
        /// </summary>
        public bool LooksTheSame(ACTItem other) => Top == other.Top && Left == other.Left && Right == other.Right;

        /// <summary>The stimulus on the correct side.</summary>
        public ACTStimulus CorrectStimulus => CorrectSide == ACTSide.Left ? Left : Right;
    }

    /// <summary>
    /// <para>The countdown between a restart and the first re-shown item:
    /// three, two, one, one step a second.</para>
    ///
    /// <para>A counter, not a task: each tick asks whether the next edge has
    /// been reached and moves one step at most.</para>
    /// </summary>
    public sealed class ACTWinCountdown
    {
        /// <summary>One step a second.</summary>
        public const double StepMs = 1000;

        /// <summary>Where the count starts.</summary>
        public const int First = 3;

        private double _nextAt;

        /// <summary>The number currently shown. <c>null</c> while nothing is
        /// counting.</summary>
        public int? Number { get; private set; }

        public bool IsRunning => Number.HasValue;

        /// <summary>
        /// Calling Start while already running restarts the count from 3.
        /// </summary>
        public void Start(double nowMs)
        {
            Number = First;
            _nextAt = nowMs + StepMs;
        }

        /// <summary>The events this step raises, and whether the count has
        /// finished. A call while stopped, or before the edge, does
        /// nothing.</summary>
        public ACTWinEvents Tick(double nowMs, out bool done)
        {
            done = false;
            // Does nothing while stopped or before the next edge, and moves at most one step per
            // call, however late the tick is.
            if (Number is not int n || nowMs < _nextAt) return ACTWinEvents.None;

            // Advancing from the previous edge rather than from nowMs keeps the steps on a
            // one-second grid; a late tick leaves the next edge already due, so it can fire on the
            // following tick.
            _nextAt += StepMs;

            // From the start value of 3, two ticks show 2 and then 1, and the third tick ends the
            // count, about three seconds after Start.
            if (n > 1)
            {
                Number = n - 1;
                return ACTWinEvents.CountdownNumber;
            }

            // The final step clears the number and reports done but raises no countdown event.
            Number = null;
            done = true;
            return ACTWinEvents.None;
        }

        public void Stop() => Number = null;
    }
}
