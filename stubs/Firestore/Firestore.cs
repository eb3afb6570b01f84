// Stand-in for the Google.Cloud.Firestore package, which is not served here. It is written from
// this program's calls only (FirestoreDb, CollectionReference, DocumentReference, DocumentSnapshot,
// SetOptions, FieldValue, Timestamp) and keeps documents on this machine, one JSON file per
// document under %LOCALAPPDATA%/FirestoreLocal/<project>/<collection>/<document>.json. It reaches
// no server. Set replaces a document, Set with SetOptions.MergeAll merges into it, and
// GetSnapshotAsync reads it back. FieldValue.ServerTimestamp is stored as the write time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Cloud.Firestore
{
    public sealed class FirestoreDb
    {
        private FirestoreDb(string projectId, string rootPath)
        {
            ProjectId = projectId;
            RootPath = rootPath;
        }

        public string ProjectId { get; }

        internal string RootPath { get; }

        internal SemaphoreSlim WriteLock { get; } = new(1, 1);

        public static FirestoreDb Create(string projectId)
        {
            if (string.IsNullOrWhiteSpace(projectId))
            {
                throw new ArgumentException("A project id is required.", nameof(projectId));
            }

            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FirestoreLocal",
                FileName(projectId));
            return new FirestoreDb(projectId, root);
        }

        public CollectionReference Collection(string path) => new(this, path);

        internal static string FileName(string name) => Uri.EscapeDataString(name);
    }

    public sealed class CollectionReference
    {
        private readonly FirestoreDb _database;

        internal CollectionReference(FirestoreDb database, string id)
        {
            _database = database;
            Id = id;
        }

        internal string Id { get; }

        public DocumentReference Document(string documentId) => new(_database, this, documentId);
    }

    public sealed class DocumentReference
    {
        private readonly FirestoreDb _database;

        internal DocumentReference(FirestoreDb database, CollectionReference parent, string id)
        {
            _database = database;
            FilePath = Path.Combine(database.RootPath, FirestoreDb.FileName(parent.Id), FirestoreDb.FileName(id) + ".json");
        }

        internal string FilePath { get; }

        public async Task SetAsync(object documentData, SetOptions? options = null, CancellationToken cancellationToken = default)
        {
            var incoming = ToNode(documentData, DateTime.UtcNow) as JsonObject
                ?? throw new ArgumentException("Document data must be a map of fields.", nameof(documentData));

            await _database.WriteLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var document = incoming;
                if (options?.Merge == true && File.Exists(FilePath))
                {
                    document = JsonNode.Parse(await File.ReadAllTextAsync(FilePath, cancellationToken).ConfigureAwait(false)) as JsonObject
                        ?? new JsonObject();
                    Merge(document, incoming);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var tempPath = FilePath + ".tmp";
                await File.WriteAllTextAsync(tempPath, document.ToJsonString(), cancellationToken).ConfigureAwait(false);
                File.Move(tempPath, FilePath, overwrite: true);
            }
            finally
            {
                _database.WriteLock.Release();
            }
        }

        public async Task<DocumentSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
        {
            if (!File.Exists(FilePath))
            {
                return new DocumentSnapshot(null);
            }

            var text = await File.ReadAllTextAsync(FilePath, cancellationToken).ConfigureAwait(false);
            return new DocumentSnapshot(JsonNode.Parse(text) as JsonObject);
        }

        private static void Merge(JsonObject target, JsonObject source)
        {
            foreach (var (key, value) in source)
            {
                if (value is JsonObject sourceMap && target[key] is JsonObject targetMap)
                {
                    Merge(targetMap, sourceMap);
                }
                else
                {
                    target[key] = value?.DeepClone();
                }
            }
        }

        private static JsonNode? ToNode(object? value, DateTime writeTimeUtc)
        {
            switch (value)
            {
                case null:
                    return null;
                case FieldValue fieldValue when ReferenceEquals(fieldValue, FieldValue.ServerTimestamp):
                    return JsonValue.Create(writeTimeUtc.ToString("o"));
                case Timestamp timestamp:
                    return JsonValue.Create(timestamp.ToDateTime().ToString("o"));
                case DateTime dateTime:
                    return JsonValue.Create(dateTime.ToUniversalTime().ToString("o"));
                case string text:
                    return JsonValue.Create(text);
                case IDictionary dictionary:
                    var map = new JsonObject();
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        map[entry.Key.ToString()!] = ToNode(entry.Value, writeTimeUtc);
                    }
                    return map;
                case IEnumerable items:
                    var array = new JsonArray();
                    foreach (var item in items)
                    {
                        array.Add(ToNode(item, writeTimeUtc));
                    }
                    return array;
                default:
                    return JsonSerializer.SerializeToNode(value, value.GetType());
            }
        }
    }

    public sealed class DocumentSnapshot
    {
        private readonly JsonObject? _fields;

        internal DocumentSnapshot(JsonObject? fields)
        {
            _fields = fields;
        }

        public bool Exists => _fields != null;
    }

    public sealed class SetOptions
    {
        private SetOptions(bool merge)
        {
            Merge = merge;
        }

        internal bool Merge { get; }

        public static SetOptions MergeAll { get; } = new(true);
    }

    public sealed class FieldValue
    {
        private FieldValue()
        {
        }

        /// <summary>Sentinel replaced by the time of the write.</summary>
        public static FieldValue ServerTimestamp { get; } = new();
    }

    public readonly struct Timestamp
    {
        private readonly DateTime _utc;

        public DateTime ToDateTime() => DateTime.SpecifyKind(_utc, DateTimeKind.Utc);
    }
}
