/*
 * Data record for one run: ids, exam and preset names, a status that defaults to "inProgress", a
 * test-run flag, and expected versus completed component counts.
 */
using System.Net.Http;

namespace QuadeLia.Services.FullTestSession
{
    public sealed class FullTestSessionLegacyRun
    {
        public string RunId { get; init; } = "";
        public string Exam { get; init; } = "";
        public string Preset { get; init; } = "";
        public string Status { get; init; } = "inProgress";
        public bool TestRun { get; init; }
        public int ComponentsExpected { get; init; }
        public int CompletedCount { get; init; }
    }
}
