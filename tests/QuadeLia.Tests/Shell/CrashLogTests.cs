/*
 * Points CrashLog at a temp folder, records one breadcrumb and one handled exception, then reads
 * the file FileNameFor names for today's UTC date and finds both. The override is reset in
 * finally, so later tests write to the usual place.
 */
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Shell;

public class CrashLogTests
{
    [Fact]
    public void WriteAppendsTheExceptionAndBreadcrumbsToTodaysFile()
    {
        var dir = Path.Combine(Path.GetTempPath(), "quadelia-crash-" + Guid.NewGuid().ToString("N"));
        CrashLog.DirectoryOverride = dir;
        try
        {
            // Breadcrumbs are cleared first so that any left from earlier tests do not end up in
            // this file.
            CrashLog.ClearBreadcrumbsForTests();
            CrashLog.Breadcrumb("Nav: Syllabus");
            CrashLog.Write("UnitTest", new InvalidOperationException("boom"), handled: true);

            var text = File.ReadAllText(Path.Combine(dir, CrashLog.FileNameFor(DateTime.UtcNow)));
            Assert.Contains("boom", text);
            Assert.Contains("Nav: Syllabus", text);
        }
        finally
        {
            CrashLog.DirectoryOverride = null;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
