using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace QuadeLia.Services;

/// <summary>
/// The Windows app's own crash log, so a start-up crash leaves something on the device to look at.
///
/// Where it goes (Environment.SpecialFolder.LocalApplicationData is %LOCALAPPDATA%):
///
///   %LOCALAPPDATA%\EvveRa\crash\crash-yyyyMMdd.log
///
/// It keeps 7 days of files, and a day's file stops growing at 2 MB.
///
/// Writes never throw. The file is opened and closed for each block and nothing is held between
/// writes, so a tester reopening the log mid-session sees what is there.
///
/// Line format: breadcrumb lines are "HH:mm:ss.fff text"; a crash block is
///
///   ===== 2026-05-12T05:48:20.123Z OnLaunched =====
///   handled: false
///   type: System.Runtime.InteropServices.COMException
///   hresult: 0x80040154
///   exception:
///   System.Runtime.InteropServices.COMException: Class not registered...
///   breadcrumbs (4, oldest first):
///     05:48:19.872 User mode: User
///     05:48:19.880 Data store: Published
/// </summary>
public static class CrashLog
{
    /// <summary>How many recent breadcrumbs ride along with each block.</summary>
    public const int BreadcrumbCapacity = 50;

    /// <summary>A day's file stops taking appends at this size; the next day gets a new file.</summary>
    public const long MaxFileBytes = 2 * 1024 * 1024;

    /// <summary>Files older than this (by the date in the name) are deleted.</summary>
    public const int KeepDays = 7;

    // Every breadcrumb in this app is short ("Area: detail"); this only clips a pathological call.
    private const int MaxBreadcrumbChars = 200;

    private const int MaxExceptionChars = 64 * 1024;

    private static readonly object Gate = new object();
    private static readonly Queue<string> Breadcrumbs = new Queue<string>(BreadcrumbCapacity);

    /// <summary>
    /// Directory override for unit tests, normally null. Also keeps the tests off the tester's logs.
    /// </summary>
    internal static string? DirectoryOverride { get; set; }

    /// <summary>%LOCALAPPDATA%\EvveRa\crash (created on the first write).</summary>
    public static string Directory
    {
        get
        {
            var overridden = DirectoryOverride;
            if (!string.IsNullOrEmpty(overridden))
            {
                return overridden;
            }

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "EvveRa",
                                "crash");
        }
    }

    /// <summary>The file name a given UTC day writes to.</summary>
    public static string FileNameFor(DateTime utc) => "crash-" + utc.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log";

    /// <summary>
    /// Adds a breadcrumb, dropping the oldest once it holds BreadcrumbCapacity. Never throws.
    /// </summary>
    public static void Breadcrumb(string text)
    {
        try
        {
            // Fractional seconds, so a breadcrumb can be lined up against other logs.
            var line = $"{DateTime.UtcNow.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)} {Clip(text, MaxBreadcrumbChars)}";
            lock (Gate)
            {
                // A loop rather than a single Dequeue, so the queue is trimmed to capacity
                // whatever size it had reached.
                while (Breadcrumbs.Count >= BreadcrumbCapacity)
                {
                    Breadcrumbs.Dequeue();
                }

                Breadcrumbs.Enqueue(line);
            }
        }
        catch
        {
            // A breadcrumb must never be the thing that takes the app down.
        }
    }

    /// <summary>The breadcrumbs in order, oldest first.</summary>
    public static IReadOnlyList<string> SnapshotBreadcrumbs()
    {
        lock (Gate)
        {
            return Breadcrumbs.ToArray();
        }
    }

    /// <summary>Drops the breadcrumb buffer. For unit tests, which share process state.</summary>
    internal static void ClearBreadcrumbsForTests()
    {
        lock (Gate)
        {
            Breadcrumbs.Clear();
        }
    }

    /// <summary>
    /// Writes one crash block now. xamlMessage keeps the WinUI XAML's own words for a XAML
    /// Load/Initialize/Parse failure, which its exception text usually omits. Never throws.
    /// </summary>
    public static void Write(string source, Exception? exception, string? xamlMessage = null, bool? handled = null)
    {
        try
        {
            var utc = DateTime.UtcNow;
            string dir = Directory;
            lock (Gate)
            {
                System.IO.Directory.CreateDirectory(dir);
                // Pruning runs on every write, under the lock, so old files are removed only when
                // a block is written.
                PruneOldFiles(dir, utc);
                string path = Path.Combine(dir, FileNameFor(utc));
                // An oversized day stops growing, so a crash loop can't fill the disk.
                if (File.Exists(path) && new FileInfo(path).Length >= MaxFileBytes)
                {
                    return;
                }

                // UTF-8 without a BOM, so appended blocks don't leave BOM bytes in the middle of
                // the file.
                byte[] bytes = new UTF8Encoding(false).GetBytes(
                    FormatBlock(utc, source, exception, xamlMessage, handled, SnapshotBreadcrumbsUnlocked()));

                // Another writer may hold the file for a moment, so one retry after a brief pause
                // keeps the block instead of dropping it. A second failure stays quiet.
                try
                {
                    AppendBytes(path, bytes);
                }
                catch (IOException)
                {
                    // The retry runs while Gate is held, so other writers wait up to 50 ms; a
                    // second IOException falls through to the outer catch.
                    System.Threading.Thread.Sleep(50);
                    AppendBytes(path, bytes);
                }
            }
        }
        catch
        {
            // The crash log is a diagnostic. It must never be able to throw on top of the failure it
            // reports: this one runs on an already-unhandled exception, and a second exception there
            // replaces the one that is worth reading.
        }
    }

    // Appends bytes to the log. FileShare.ReadWrite lets a reader or another writer open the file
    // while a block is being written.
    private static void AppendBytes(string path, byte[] bytes)
    {
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        stream.Write(bytes, 0, bytes.Length);
    }

    // Assumes the caller holds Gate.
    private static string[] SnapshotBreadcrumbsUnlocked() => Breadcrumbs.ToArray();

    /// <summary>
    /// The block as text. Public so the format is testable without touching the disk; a failing
    /// exception ToString is caught and replaced by a short note.
    /// </summary>
    public static string FormatBlock(DateTime utc,
                                     string source,
                                     Exception? exception,
                                     string? xamlMessage,
                                     bool? handled,
                                     IReadOnlyList<string> breadcrumbs)
    {
        var block = new StringBuilder();
        block.Append("===== ")
             .Append(utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture))
             .Append(' ')
             .Append(string.IsNullOrWhiteSpace(source) ? "unknown" : source)
             .AppendLine(" =====");

        if (xamlMessage != null)
        {
            // The XAML text is capped at 2000 characters and gains "..." when cut.
            block.Append("xaml_message: ").AppendLine(Clip(xamlMessage, 2000));
        }

        if (handled.HasValue)
        {
            block.Append("handled: ").AppendLine(handled.Value ? "true" : "false");
        }

        if (exception != null)
        {
            block.Append("type: ").AppendLine(exception.GetType().FullName);
            // X8: eight hex digits.
            block.Append("hresult: 0x").AppendLine(exception.HResult.ToString("X8", CultureInfo.InvariantCulture));
            string thrown;
            try
            {
                // A user exception's ToString override may throw, so it is caught here.
                thrown = exception.ToString();
            }
            catch (Exception e)
            {
                thrown = exception.GetType().FullName + " (ToString failed: " + e.GetType().Name + ")";
            }

            block.AppendLine("exception:").AppendLine(Clip(thrown, MaxExceptionChars));
        }
        else
        {
            block.AppendLine("exception: (none)");
        }

        var crumbs = breadcrumbs ?? Array.Empty<string>();
        block.Append("breadcrumbs (")
             .Append(crumbs.Count.ToString(CultureInfo.InvariantCulture))
             .AppendLine(", oldest first):");
        foreach (var line in crumbs)
        {
            block.Append("  ").AppendLine(line);
        }

        block.AppendLine();
        return block.ToString();
    }

    // Day-level granularity by the date in the file name. Unparseable names are left alone;
    // they are unknown files, not ours to delete.
    private static void PruneOldFiles(string dir, DateTime nowUtc)
    {
        try
        {
            // With KeepDays 7 and today 12 May, the cutoff is 6 May; files dated 5 May or earlier
            // are deleted, leaving 7 days including today.
            DateTime cutoff = nowUtc.Date.AddDays(-(KeepDays - 1));
            foreach (string path in System.IO.Directory.GetFiles(dir, "crash-*.log"))
            {
                string stamp = Path.GetFileNameWithoutExtension(path)["crash-".Length..];
                if (DateTime.TryParseExact(stamp,
                                           "yyyyMMdd",
                                           CultureInfo.InvariantCulture,
                                           DateTimeStyles.None,
                                           out DateTime day) && day < cutoff)
                {
                    File.Delete(path);
                }
            }
        }
        catch
        {
            // Best effort; a locked log read by a tester is not an error.
        }
    }

    private static string Clip(string? text, int max)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // The "..." is added on top of max, so a clipped line is max+3 characters long.
        return text.Length <= max ? text : text[..max] + "...";
    }
}
