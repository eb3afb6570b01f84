namespace QuadeLia.Views.Tests.PBM.UAVSimulator.Models
{
    /// <summary>
    /// The sixteen aircraft headings, clockwise from north. UAVGameScene derives the building layout
    /// from the value mod 4 (0 cardinal, 2 forty-five, 1 thirty, 3 sixty degrees past a cardinal), so
    /// the order must stay as it is.
    /// </summary>
    public enum AircraftDirection
    {
        N, NNE, NE, NEE, E, EES, SE, SSE, S, SSW, SW, WWS, W, WWN, NW, NNW
    }

    /// <summary>The building the callout asks for.</summary>
    public enum RequestedTarget
    {
        N, E, S, W
    }

    /// <summary>The layout family of a round, from the aircraft heading.</summary>
    public enum Offset
    {
        Cardinal, Thirty, FourtyFive, Sixty
    }

    /// <summary>One answered round of a UAV session.</summary>
    public class TargetData
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TestSessionId { get; set; }
        public int QuestionNumber { get; set; }
        public AircraftDirection AircraftDirection { get; set; }
        public RequestedTarget RequestedTarget { get; set; }
        public Offset Offset { get; set; }
        public int SelectedIndex { get; set; }
        public int CorrectIndex { get; set; }
        public bool IsCorrect { get; set; }
        /// <summary>Seconds from the end of the callout to the click.</summary>
        public double ReactionTime { get; set; }
        public DateTime Timestamp { get; set; }
        public string UserId { get; set; } = string.Empty;
        public string DeviceInfo { get; set; } = string.Empty;
        public string AppVersion { get; set; } = string.Empty;
        public bool IsPracticeMode { get; set; } = true;
        public bool DifficultyIsHard { get; set; }
    }

    /// <summary>Random picks for a new round.</summary>
    public static class UAVGameHelper
    {
        private static readonly Random random = new Random();

        /// <summary>
        /// Hard mode draws from all sixteen headings; easy mode keeps to the eight whose layout is the
        /// 3x3 grid (cardinal and forty-five degree headings, the even values).
        /// </summary>
        public static AircraftDirection GetRandomDirection(bool difficultyIsHard)
        {
            var all = Enum.GetValues<AircraftDirection>();
            var pool = difficultyIsHard ? all : all.Where(d => (int)d % 2 == 0).ToArray();
            return pool[random.Next(pool.Length)];
        }

        public static RequestedTarget GetRandomTarget()
        {
            var all = Enum.GetValues<RequestedTarget>();
            return all[random.Next(all.Length)];
        }
    }
}
