/*
 * Keeps a JSON file of fetched ids for each owner uid and unions those files back into one set.
 * Ids are normalized (trimmed, cut at the first underscore, upper-cased) both when noted and when
 * read. All file work runs under one static lock shared by every instance. TryNote merges new ids
 * into the owner's existing list and rewrites the file through a temporary file; it refuses to
 * write when the existing file can't be read. Failures come back as false or, for ReadAllIds, as
 * whatever was gathered before the failure.
 */
namespace QuadeLia.Services.FullTestSession;

using System.Text.Json;

public sealed class FullRunPulledLegStore
{
    public const string FolderName = "FullRunPulledLegs";
    public const int SchemaVersion = 1;

    /// <summary>
    /// The shared instance is rooted at ProductionRoot and created on first use.
    /// </summary>
    private static readonly Lazy<FullRunPulledLegStore> SharedInstance = new(() => new FullRunPulledLegStore(ProductionRoot));
    /// <summary>
    /// Because the lock is static, instances with different roots still serialize with each other
    /// within the process.
    /// </summary>
    private static readonly object FileLock = new();

    public static string ProductionRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        FolderName);

    public static FullRunPulledLegStore Shared => SharedInstance.Value;

    public string Root { get; }

    public FullRunPulledLegStore(string root)
    {
        // A null root becomes an empty string, so Path.Combine then yields paths relative to the
        // working directory.
        Root = root ?? string.Empty;
    }

    /// <summary>
    /// " ab12_x " trims to "ab12_x", is cut at index 4 to "ab12", and gives "AB12". A leading
    /// underscore (index 0) is not cut, so "_x" gives "_X".
    /// </summary>
    public static string NormalizeId(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return string.Empty;
        string value = id.Trim();
        int separator = value.IndexOf('_');
        if (separator > 0) value = value[..separator];
        return value.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// One file per owner, named from the Sha256Hex form of the uid plus ".json".
    /// </summary>
    private string OwnerPath(string ownerUid)
    {
        return Path.Combine(Root, FullRunCanonicalJson.Sha256Hex(ownerUid) + ".json");
    }

    /// <summary>Record only ids actually fetched. False means nothing appearance-based may run.</summary>
    public bool TryNote(string ownerUid, IEnumerable<string> ids)
    {
        if (string.IsNullOrWhiteSpace(ownerUid)) return false;
        try
        {
            lock (FileLock)
            {
                string path = OwnerPath(ownerUid);
                // A missing file reads as an empty list and succeeds. A corrupt or wrong-schema
                // file returns false here, before anything is written over it.
                if (!TryReadFile(path, out List<string> existing)) return false;
                var merged = new List<string>(existing);
                var seen = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
                foreach (string id in ids ?? Enumerable.Empty<string>())
                {
                    string normalized = NormalizeId(id);
                    if (normalized.Length > 0 && seen.Add(normalized)) merged.Add(normalized);
                }
                // Skips the write when nothing new was added and the file exists; an absent file
                // is written even with an empty list.
                if (merged.Count == existing.Count && File.Exists(path)) return true;

                Directory.CreateDirectory(Root);
                byte[] data = JsonSerializer.SerializeToUtf8Bytes(new FileShape { schemaVersion = SchemaVersion, ids = merged });
                // The full bytes go to a .tmp file, are flushed to disk and then moved over the
                // real path, so the path never holds half-written JSON.
                string temporary = path + ".tmp";
                using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    output.Write(data, 0, data.Length);
                    output.Flush(true);
                }
                File.Move(temporary, path, overwrite: true);
                return true;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    public HashSet<string> ReadAllIds()
    {
        var union = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            lock (FileLock)
            {
                // No folder yet means nothing has been noted, so an empty set is returned.
                if (!Directory.Exists(Root)) return union;
                foreach (string path in Directory.EnumerateFiles(Root, "*.json"))
                {
                    // ReadFile yields an empty list for an unreadable file, so such a file adds
                    // nothing to the union.
                    union.UnionWith(ReadFile(path));
                }
            }
        }
        catch (Exception)
        {
            // Unreadable or partial evidence must remain conservative rather than
            // filtering a possibly still-owned legacy leg into a new run.
        }
        return union;
    }

    public bool TryDeleteOwner(string ownerUid)
    {
        // A blank owner has no file, so this counts as success.
        if (string.IsNullOrWhiteSpace(ownerUid)) return true;
        try
        {
            lock (FileLock)
            {
                string path = OwnerPath(ownerUid);
                if (File.Exists(path)) File.Delete(path);
                // Also removes a temporary file left behind by an interrupted TryNote.
                if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp");
                return true;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static List<string> ReadFile(string path)
    {
        TryReadFile(path, out List<string> ids);
        return ids;
    }

    /// <summary>
    /// Returns true with an empty list when the file is absent. Returns false on bad JSON, a
    /// different schemaVersion or null ids. Read ids are normalized and deduplicated.
    /// </summary>
    private static bool TryReadFile(string path, out List<string> ids)
    {
        ids = new List<string>();
        try
        {
            if (!File.Exists(path)) return true;
            FileShape shape = JsonSerializer.Deserialize<FileShape>(File.ReadAllBytes(path));
            if (shape == null || shape.schemaVersion != SchemaVersion || shape.ids == null) return false;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in shape.ids)
            {
                string id = NormalizeId(raw);
                if (id.Length > 0 && seen.Add(id)) ids.Add(id);
            }
            return true;
        }
        catch (Exception)
        {
            ids = new List<string>();
            return false;
        }
    }

    /// <summary>
    /// Property names are lower-case so that, with default serializer options, the JSON keys are
    /// exactly "schemaVersion" and "ids".
    /// </summary>
    private sealed class FileShape
    {
        public int schemaVersion { get; set; }
        public List<string> ids { get; set; } = new();
    }
}
