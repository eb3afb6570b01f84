/*
 * Data types used by the mirror store: its exception, the persisted session and conflict records,
 * commit results, the view returned by Load, the serialized per-owner state and config, and the
 * default file store. JSON property names on the persisted types fix the field names in the mirror
 * file. The file store writes through a temporary file in the same directory and then replaces the
 * target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace QuadeLia.Services.FullTestSession;

public sealed class FullTestSessionMirrorException : Exception
{
    public FullTestSessionMirrorException(string message) : base(message) { }
    public FullTestSessionMirrorException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>Managed session document with mirror metadata.</summary>
public sealed class FullTestSessionMirrorSession
{
    [JsonPropertyName("runId")] public string RunId { get; set; } = string.Empty;
    [JsonPropertyName("sessionJson")] public string SessionJson { get; set; } = string.Empty;
    [JsonPropertyName("revision")] public int Revision { get; set; }
    [JsonPropertyName("updatedAt")] public string UpdatedAt { get; set; } = string.Empty;
    [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
    [JsonPropertyName("exam")] public string Exam { get; set; } = string.Empty;
    [JsonPropertyName("preset")] public string Preset { get; set; } = string.Empty;
    [JsonPropertyName("testRun")] public bool TestRun { get; set; }
    [JsonPropertyName("componentsExpected")] public int ComponentsExpected { get; set; }
    [JsonPropertyName("componentsCompleted")] public int ComponentsCompleted { get; set; }
    [JsonPropertyName("conflicts")] public int Conflicts { get; set; }
    [JsonPropertyName("conflictOverflow")] public int ConflictOverflow { get; set; }
    [JsonPropertyName("lateComponents")] public int LateComponents { get; set; }
    [JsonPropertyName("updateRequired")] public bool UpdateRequired { get; set; }

    /// <summary>
    /// RunId is upper-cased. SessionJson is the document's raw JSON text, which the store compares
    /// ordinally to tell identical from divergent bodies. Conflicts adds listed conflicts to
    /// overflow: 2 listed plus 3 overflow gives 5.
    /// </summary>
    internal static FullTestSessionMirrorSession FromDoc(FullTestSessionSessionDoc doc) => new()
    {
        RunId = (doc.SessionId ?? string.Empty).ToUpperInvariant(),
        SessionJson = doc.Raw.GetRawText(),
        Revision = doc.Revision,
        UpdatedAt = doc.UpdatedAt,
        Status = doc.Status,
        Exam = doc.Exam,
        Preset = doc.Preset,
        TestRun = doc.TestRun,
        ComponentsExpected = doc.ComponentsExpected,
        ComponentsCompleted = doc.ComponentsCompleted,
        Conflicts = doc.Conflicts.Count + doc.ConflictOverflow,
        ConflictOverflow = doc.ConflictOverflow,
        LateComponents = doc.Components.Count(c => c.Late),
        UpdateRequired = doc.IsUnsupported || doc.SchemaVersion > 1
    };
}

/// <summary>
/// The two bodies that diverged at one revision, with their SHA-256 hex hashes and when the
/// divergence was seen.
/// </summary>
public sealed class FullTestSessionMirrorConflict
{
    [JsonPropertyName("runId")] public string RunId { get; set; } = string.Empty;
    [JsonPropertyName("revision")] public int Revision { get; set; }
    [JsonPropertyName("storedBody")] public string StoredBody { get; set; } = string.Empty;
    [JsonPropertyName("incomingBody")] public string IncomingBody { get; set; } = string.Empty;
    [JsonPropertyName("storedHash")] public string StoredHash { get; set; } = string.Empty;
    [JsonPropertyName("incomingHash")] public string IncomingHash { get; set; } = string.Empty;
    [JsonPropertyName("observedAtUtc")] public string ObservedAtUtc { get; set; } = string.Empty;
}

public sealed class FullTestSessionMirrorCommitResult
{
    /// <summary>
    /// Stays false unless BuildResult produced the result.
    /// </summary>
    public bool Committed { get; init; }
    public int Added { get; init; }
    public int Updated { get; init; }
    public int Identical { get; init; }
    public int IgnoredLower { get; init; }
    public int Conflicts { get; init; }
    public int ForeignWriterSkipped { get; init; }
    public bool NeedsRescan { get; init; }
    // Parallel to the scan's page-ordered `sessions` input.
    public IReadOnlyList<FullTestSessionMergeDisposition> Dispositions { get; init; } = Array.Empty<FullTestSessionMergeDisposition>();
}

/// <summary>
/// Normalized owner state as held by the mirror.
/// </summary>
public sealed class FullTestSessionMirrorView
{
    public string OwnerUid { get; init; } = string.Empty;
    public FullTestSessionConfigView Config { get; init; } = FullTestSessionConfigView.Cold;
    public string CompletedListWatermark { get; init; } = string.Empty;
    public IReadOnlyList<FullTestSessionMirrorSession> Sessions { get; init; } = Array.Empty<FullTestSessionMirrorSession>();
    public IReadOnlyList<FullTestSessionMirrorConflict> Conflicts { get; init; } = Array.Empty<FullTestSessionMirrorConflict>();
    /// <summary>
    /// Any stored conflict makes the next list scan a full one.
    /// </summary>
    public bool NeedsRescan => Conflicts.Count > 0;
}

/// <summary>
/// Durable mirror state for exactly one owner.
/// </summary>
internal sealed class FullTestSessionMirrorState
{
    /// <summary>
    /// Commit re-stamps this on every write.
    /// </summary>
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = FullTestSessionMirrorStore.SchemaVersion;
    [JsonPropertyName("ownerUid")] public string OwnerUid { get; set; } = string.Empty;
    /// <summary>
    /// Stays null until a reply or a list scan with both flags is committed.
    /// </summary>
    [JsonPropertyName("config")] public StoredConfig? Config { get; set; }
    [JsonPropertyName("sessions")] public Dictionary<string, FullTestSessionMirrorSession> Sessions { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays empty until a list scan commits a newest timestamp. It is then compared ordinally.
    /// </summary>
    [JsonPropertyName("completedListWatermark")] public string CompletedListWatermark { get; set; } = string.Empty;
    [JsonPropertyName("conflicts")] public Dictionary<string, FullTestSessionMirrorConflict> Conflicts { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

internal sealed class StoredConfig
{
    [JsonPropertyName("paused")] public bool Paused { get; set; }
    [JsonPropertyName("pausedReason")] public string PausedReason { get; set; } = string.Empty;
    [JsonPropertyName("entryHidden")] public bool EntryHidden { get; set; }
    [JsonPropertyName("observedAtUtc")] public string ObservedAtUtc { get; set; } = string.Empty;
    /// <summary>
    /// When false, ToConfigView returns the cold view no matter what the other fields hold.
    /// </summary>
    [JsonPropertyName("hasCachedReply")] public bool HasCachedReply { get; set; }
}

/// <summary>Same-directory, write-through temporary file and atomic replace.</summary>
public sealed class AtomicFullTestSessionMirrorFileStore : IFullTestSessionMirrorFileStore
{
    public string? ReadAllText(string path)
        => File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;

    public void WriteAtomic(string path, string contents)
    {
        string directory = Path.GetDirectoryName(path) ?? throw new IOException("mirror path has no directory");
        Directory.CreateDirectory(directory);
        // A unique name in the target's directory, so the final move stays on the same volume.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew refuses an existing file. WriteThrough together with Flush(true) pushes
            // the bytes to disk before the replace.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough))
            {
                // UTF-8 without a byte-order mark.
                byte[] bytes = new UTF8Encoding(false).GetBytes(contents);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            // Replaces the target in one step, so a reader sees either the old file or the new one
            // in full.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // Removes the temporary file only if the write or move failed. Cleanup errors are
            // ignored so they do not hide the original exception.
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { }
        }
    }

    public void DeleteDirectory(string directory)
    {
        // Recursive delete; a missing directory is a no-op.
        if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
    }
}
