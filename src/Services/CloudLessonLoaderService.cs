/*
 * Builds subject lesson lists from a lessons/all_lessons.json document set, read once from the
 * downloaded cloud data path and once from a bundled copy located by probing directories near the
 * application. LoadLessonsForSubjectAsync calls FilteredDocumentsAsync, which gets both parsed
 * sources from LoadCloudLessonDocumentSourcesAsync, merges them with downloaded entries winning,
 * keeps only lessons for the subject that pass the fixed product and platform filters, and sorts
 * them by a per-subject ordering file. The single shared instance caches the parsed sources, the
 * orderings and the converted lessons under _cacheLock, plus a static cache of the resolved
 * bundled root. ClearCache drops all of them. Most read and parse failures produce empty results
 * instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
#nullable enable

namespace QuadeLia.Services;

/// <summary>
/// Loads lessons from downloaded or bundled cloud lesson data.
/// Lesson documents come from all_lessons.json with lane-filtering metadata embedded per lesson.
/// </summary>
public class CloudLessonLoaderService
{
    /// <summary>
    /// Created lazily by Instance; the constructor is private, so this is the only instance.
    /// </summary>
    private static CloudLessonLoaderService? _instance;
    private static readonly object _instanceLock = new();

    public static CloudLessonLoaderService Instance
    {
        get
        {
            // The unlocked check skips the lock once the instance exists. The ??= inside the lock
            // ensures that two threads passing the outer check together still create just one
            // instance.
            if (_instance == null)
            {
                lock (_instanceLock)
                {
                    _instance ??= new CloudLessonLoaderService();
                }
            }

            return _instance;
        }
    }

    /// <summary>
    /// Serializes loading of the two source dictionaries. A SemaphoreSlim is used because the load
    /// awaits file reads, and a C# lock cannot be held across an await.
    /// </summary>
    private readonly SemaphoreSlim _documentLoadLock = new(1, 1);
    /// <summary>
    /// A null value means not loaded. The sources count as cached only when this field and
    /// _cachedBundledDocuments are both non-null.
    /// </summary>
    private Dictionary<string, Models.CloudLessonDocument>? _cachedDownloadedDocuments;
    private Dictionary<string, Models.CloudLessonDocument>? _cachedBundledDocuments;

    /// <summary>
    /// Guards the four cache fields. It is held only for brief reads and writes, never across an
    /// await.
    /// </summary>
    private readonly object _cacheLock = new();
    /// <summary>
    /// Ordered lesson ids per subject. An empty list is cached too, which means no ordering and a
    /// sort by title.
    /// </summary>
    private readonly Dictionary<Subject, List<string>> _cachedOrdering = new();
    /// <summary>
    /// Converted lessons per subject, product and platform. The same list instance is handed to
    /// every caller that hits the cache.
    /// </summary>
    private readonly Dictionary<CloudLessonCacheKey, List<LessonContent>> _cachedLessons = new();

    /// <summary>
    /// Relative roots tried in this order, both when probing the disk for a bundled root and in the
    /// last-resort read through AppEnvironmentService.
    /// </summary>
    private static readonly string[] CloudRootCandidates =
    {
        "Views/Syllabus/CloudLessonData",
        "Syllabus/CloudLessonData",
        "CloudLessonData"
    };

    /// <summary>
    /// Every public load filters with this product and platform, so each cache key currently
    /// differs only by subject.
    /// </summary>
    private const CloudLessonProduct DefaultProduct = CloudLessonProduct.Astb;
    private const CloudLessonPlatform DefaultPlatform = CloudLessonPlatform.Windows;
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();
    /// <summary>
    /// Bundled root found by ResolveCloudLessonDataRootDirectory. It is static, so it outlives
    /// ClearCache only until ClearResolvedRootCache runs, and it is guarded by
    /// _rootDirectoryCacheLock.
    /// </summary>
    private static string? _cachedRootDirectory = null;
    private static readonly object _rootDirectoryCacheLock = new object();

    private CloudLessonLoaderService()
    {
    }

    public void ClearCache()
    {
        // Waits synchronously for any source load in progress, blocking the calling thread.
        // Without this wait, a load finishing after the clear could store stale sources again.
        _documentLoadLock.Wait();
        try
        {
            lock (_cacheLock)
            {
                _cachedDownloadedDocuments = null;
                _cachedBundledDocuments = null;
                _cachedOrdering.Clear();
                _cachedLessons.Clear();
            }

            // Resetting the root makes the next bundled read probe the directories again instead
            // of reusing the old location.
            ClearResolvedRootCache();
        }
        finally
        {
            _documentLoadLock.Release();
        }
    }

    public async Task<LessonContent?> LoadLessonAsync(string lessonTitle, Subject subject)
    {
        // A blank title returns null without loading anything.
        if (string.IsNullOrWhiteSpace(lessonTitle))
            return null;

        var lessons = await LoadLessonsForSubjectAsync(subject);
        if (lessons == null || lessons.Count == 0)
            return null;

        // Titles are compared case-insensitively. If two lessons share a title, the one earlier in
        // the ordered list wins, and null is returned when none match.
        return lessons.FirstOrDefault(lesson =>
            lesson.LessonTitle.Equals(lessonTitle, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<List<LessonContent>> LoadLessonsForSubjectAsync(Subject subject)
    {
        // The key always uses the default product and platform, so the subject is the only varying
        // part.
        var cacheKey = new CloudLessonCacheKey(subject, DefaultProduct, DefaultPlatform);

        lock (_cacheLock)
        {
            if (_cachedLessons.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }
        }

        // An exception from the filtered path, and a filtered result with no documents, both fall
        // back to bundled documents for the subject with no product or platform filtering.
        List<Models.CloudLessonDocument> documents;
        try
        {
            documents = await FilteredDocumentsAsync(subject, DefaultProduct, DefaultPlatform);
        }
        catch (Exception ex)
        {
            _ = ex;
            documents = await BuildBundledOnlyFallbackDocumentsAsync(subject);
        }

        if (documents.Count == 0)
        {
            documents = await BuildBundledOnlyFallbackDocumentsAsync(subject);
            if (documents.Count == 0)
            {
                // An empty result is returned without being cached, so the next call tries the
                // whole load again.
                return new List<LessonContent>();
            }
        }

        // Each document is converted with the requested subject, not the subject text stored in
        // the document.
        var lessons = new List<LessonContent>();
        foreach (var document in documents)
        {
            lessons.Add(ConvertDocumentToLessonContent(document, subject));
        }

        // If two calls race past the cache check, both build lists and the later write replaces
        // the earlier one.
        lock (_cacheLock)
        {
            _cachedLessons[cacheKey] = lessons;
        }

        return lessons;
    }

    /// <summary>
    /// Used only when the normal path yields nothing. It keeps bundled documents whose subject
    /// parses to the requested one, ignores the product and platform lanes and ordering files, and
    /// sorts by title. Any exception gives an empty list.
    /// </summary>
    private async Task<List<Models.CloudLessonDocument>> BuildBundledOnlyFallbackDocumentsAsync(Subject subject)
    {
        try
        {
            var (_, bundledDocuments) = await LoadCloudLessonDocumentSourcesAsync();
            return bundledDocuments.Values
                .Where(document =>
                    document != null &&
                    TryParseSubject(document.Content?.Subject, out var parsedSubject) &&
                    parsedSubject == subject)
                .OrderBy(document => document.Content?.LessonTitle ?? string.Empty)
                .ToList();
        }
        catch (Exception)
        {
            return new List<Models.CloudLessonDocument>();
        }
    }

    /// <summary>
    /// Returns the downloaded and bundled dictionaries, keyed case-insensitively by JSON property
    /// name. After the first completed load, including a failed one, the same dictionaries are
    /// returned until ClearCache.
    /// </summary>
    private async Task<(Dictionary<string, Models.CloudLessonDocument> Downloaded, Dictionary<string, Models.CloudLessonDocument> Bundled)> LoadCloudLessonDocumentSourcesAsync()
    {
        lock (_cacheLock)
        {
            if (_cachedDownloadedDocuments != null && _cachedBundledDocuments != null)
            {
                return (_cachedDownloadedDocuments, _cachedBundledDocuments);
            }
        }

        // The check is repeated after the wait because another caller may have finished loading
        // while this one was blocked.
        await _documentLoadLock.WaitAsync();
        try
        {
            lock (_cacheLock)
            {
                if (_cachedDownloadedDocuments != null && _cachedBundledDocuments != null)
                {
                    return (_cachedDownloadedDocuments, _cachedBundledDocuments);
                }
            }

            // The same relative path is read twice, once with DownloadedOnly and once with
            // BundledOnly, so the two sources stay separate for the merge.
            var downloadedJson = await ReadCloudJsonAsync(
                "lessons/all_lessons.json",
                sourcePreference: CloudJsonSourcePreference.DownloadedOnly);
            var bundledJson = await ReadCloudJsonAsync(
                "lessons/all_lessons.json",
                sourcePreference: CloudJsonSourcePreference.BundledOnly);

            var downloadedDocuments = DeserializeDocuments(downloadedJson, "downloaded");
            var bundledDocuments = DeserializeDocuments(bundledJson, "bundled");

            // When both sources come back empty, the cached root is dropped and the bundled file
            // is read again, so the bundled read probes the directories afresh. The downloaded
            // result is kept as it was.
            if (downloadedDocuments.Count == 0 && bundledDocuments.Count == 0)
            {
                ClearResolvedRootCache();
                var retryBundledJson = await ReadCloudJsonAsync(
                    "lessons/all_lessons.json",
                    sourcePreference: CloudJsonSourcePreference.BundledOnly);
                bundledDocuments = DeserializeDocuments(retryBundledJson, "bundled-retry");

                if (downloadedDocuments.Count == 0)
                {
                    _ = bundledDocuments.Count;
                }
            }

            // Results are cached even when empty, so the files are not read again until
            // ClearCache.
            lock (_cacheLock)
            {
                _cachedDownloadedDocuments = downloadedDocuments;
                _cachedBundledDocuments = bundledDocuments;
            }

            return (downloadedDocuments, bundledDocuments);
        }
        catch (Exception ex)
        {
            // On an exception, both sources are cached as empty dictionaries. Lessons then come
            // only from later retries after ClearCache, and the fallback also sees nothing.
            _ = ex.InnerException;
            var emptyDownloaded = new Dictionary<string, Models.CloudLessonDocument>(StringComparer.OrdinalIgnoreCase);
            var emptyBundled = new Dictionary<string, Models.CloudLessonDocument>(StringComparer.OrdinalIgnoreCase);
            lock (_cacheLock)
            {
                _cachedDownloadedDocuments = emptyDownloaded;
                _cachedBundledDocuments = emptyBundled;
            }

            return (emptyDownloaded, emptyBundled);
        }
        finally
        {
            // Runs on every exit, including the early return from the second cache check, so the
            // semaphore is always released.
            _documentLoadLock.Release();
        }
    }

    /// <summary>
    /// Returns lesson ids in display order for a subject. They come from
    /// ordering/bySubject_&lt;suffix&gt;.json, downloaded copy first, and are cached per subject
    /// even when empty.
    /// </summary>
    private async Task<List<string>> LoadOrderingForSubjectAsync(Subject subject)
    {
        lock (_cacheLock)
        {
            if (_cachedOrdering.TryGetValue(subject, out var cachedOrdering))
            {
                return cachedOrdering;
            }
        }

        // For example, MathSkills reads ordering/bySubject_mathSkills.json.
        var subjectSuffix = GetOrderingFileSuffix(subject);
        var orderingFile = $"ordering/bySubject_{subjectSuffix}.json";
        var json = await ReadCloudJsonAsync(orderingFile);
        if (string.IsNullOrWhiteSpace(json))
        {
            var emptyOrdering = new List<string>();
            lock (_cacheLock)
            {
                _cachedOrdering[subject] = emptyOrdering;
            }
            return emptyOrdering;
        }

        // A file with no lessonIds array, or with an empty one, is replaced by the bundled copy
        // only if the bundled copy has a non-empty list. Otherwise the ids already parsed,
        // possibly none, are kept.
        var (lessonIds, hasExplicitIds) = TryExtractOrderingLessonIds(json);
        if (!hasExplicitIds || lessonIds.Count == 0)
        {
            // If the first read already came from the bundled copy, this reads the same file
            // again.
            var bundledJson = await ReadCloudJsonAsync(orderingFile, sourcePreference: CloudJsonSourcePreference.BundledOnly);
            if (!string.IsNullOrWhiteSpace(bundledJson))
            {
                var (bundledLessonIds, bundledHasExplicitIds) = TryExtractOrderingLessonIds(bundledJson);
                if (bundledHasExplicitIds && bundledLessonIds.Count > 0)
                {
                    lessonIds = bundledLessonIds;
                }
            }
        }

        lock (_cacheLock)
        {
            _cachedOrdering[subject] = lessonIds;
        }

        return lessonIds;
    }

    /// <summary>
    /// Merges the two sources for one subject. A lesson id that passes the filters in the
    /// downloaded source shadows the same id in the bundled source. The merged documents are then
    /// ordered by the subject's ordering file, with unlisted lessons sorted by title after the
    /// listed ones.
    /// </summary>
    private async Task<List<Models.CloudLessonDocument>> FilteredDocumentsAsync(
        Subject subject,
        CloudLessonProduct product,
        CloudLessonPlatform platform)
    {
        var (downloadedDocuments, bundledDocuments) = await LoadCloudLessonDocumentSourcesAsync();

        // Keys are resolved lesson ids compared case-insensitively, so ids differing only in case
        // merge into one entry.
        var mergedDocuments = new Dictionary<string, Models.CloudLessonDocument>(StringComparer.OrdinalIgnoreCase);
        var skippedDocumentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        int subjectMatchCount = 0;
        int mergedPreferredCount = 0;

        foreach (var kvp in downloadedDocuments)
        {
            var document = kvp.Value;
            // ResolveLessonId may write the dictionary key into a document whose LessonId is
            // blank. That changes the cached document, which the ordering lookup at the end relies
            // on.
            var resolvedLessonId = ResolveLessonId(kvp.Key, document);
            if (string.IsNullOrWhiteSpace(resolvedLessonId))
                continue;

            // Documents with a missing or unrecognised subject are skipped entirely.
            if (!TryParseSubject(document?.Content?.Subject, out var documentSubject))
                continue;
            if (documentSubject != subject)
                continue;

            subjectMatchCount++;
            // The product filter is checked before the platform filter. A downloaded lesson
            // failing either is recorded in skippedDocumentIds but does not block its bundled
            // counterpart.
            if (!SupportsProduct(document!, documentSubject, product))
            {
                skippedDocumentIds.Add(resolvedLessonId);
                continue;
            }
            if (!SupportsPlatform(document!, documentSubject, platform))
            {
                skippedDocumentIds.Add(resolvedLessonId);
                continue;
            }

            mergedDocuments[resolvedLessonId] = document!;
            mergedPreferredCount++;

        }

        int bundledSubjectMatchCount = 0;
        int bundledMergedCount = 0;
        int bundledSkippedIdOverlapCount = 0;

        // A bundled entry is considered only if its id was not merged from the downloaded source.
        foreach (var kvp in bundledDocuments)
        {
            var document = kvp.Value;
            var resolvedLessonId = ResolveLessonId(kvp.Key, document);
            if (string.IsNullOrWhiteSpace(resolvedLessonId))
                continue;

            if (!TryParseSubject(document?.Content?.Subject, out var documentSubject))
                continue;
            if (documentSubject != subject)
                continue;

            bundledSubjectMatchCount++;

            // For example, if the downloaded copy of lesson X is filtered out by platform but the
            // bundled copy passes, the bundled X is used.
            if (mergedDocuments.ContainsKey(resolvedLessonId))
            {
                continue;
            }

            if (!SupportsProduct(document!, documentSubject, product))
            {
                continue;
            }

            if (!SupportsPlatform(document!, documentSubject, platform))
            {
                continue;
            }

            mergedDocuments[resolvedLessonId] = document!;
            bundledMergedCount++;
            if (skippedDocumentIds.Contains(resolvedLessonId))
            {
                bundledSkippedIdOverlapCount++;
            }
        }

        // Values are taken in dictionary order, which the sorts below replace.
        var filtered = mergedDocuments.Values.ToList();
        var ordering = await LoadOrderingForSubjectAsync(subject);

        // Without an ordering, lessons sort by title alone.
        if (ordering.Count == 0)
        {
            return filtered.OrderBy(doc => doc?.Content?.LessonTitle ?? string.Empty).ToList();
        }

        // Maps each listed id to its first position, so a later duplicate cannot move a lesson.
        // Blank ids are ignored.
        var orderLookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < ordering.Count; index++)
        {
            var id = ordering[index];
            if (!string.IsNullOrWhiteSpace(id) && !orderLookup.ContainsKey(id))
            {
                orderLookup[id] = index;
            }
        }

        var unmatchedIds = filtered
            .Where(doc => !orderLookup.ContainsKey(doc?.LessonId ?? string.Empty))
            .ToList();

        if (unmatchedIds.Count > 0)
        {
            foreach (var unmatched in unmatchedIds)
            {
                _ = unmatched;
            }
        }

        // Unlisted lessons get int.MaxValue, which places them after every listed one, and ties
        // sort by title. For example, with ordering [b, a] and lessons a, b and c, the result is
        // b, a, c.
        var ordered = filtered
            .OrderBy(doc => orderLookup.TryGetValue(doc?.LessonId ?? string.Empty, out var orderIndex)
                ? orderIndex
                : int.MaxValue)
            .ThenBy(doc => doc?.Content?.LessonTitle ?? string.Empty)
            .ToList();

        return ordered;
    }

    /// <summary>
    /// Maps a cloud document to the app model, turning missing text into empty strings.
    /// AbreviatedLessonTitle and each question's Explanation stay null when absent.
    /// </summary>
    private LessonContent ConvertDocumentToLessonContent(
        Models.CloudLessonDocument document,
        Subject subject)
    {
        var content = document?.Content;
        var lesson = new LessonContent
        {
            Subject = subject,
            LessonId = document?.LessonId ?? string.Empty,
            LessonTitle = content?.LessonTitle ?? string.Empty,
            LessonText = content?.LessonText ?? string.Empty,
            AbreviatedLessonTitle = content?.AbreviatedLessonTitle,
            ReviewQuestions = new List<ReviewQuestion>()
        };

        // Each review question object is new, but its Answers list is the same object held by the
        // cached document.
        if (document?.ReviewQuestions != null)
        {
            foreach (var review in document.ReviewQuestions)
            {
                lesson.ReviewQuestions.Add(new ReviewQuestion
                {
                    QuestionText = review?.QuestionText ?? string.Empty,
                    Answers = review?.Answers ?? new List<Models.ReviewQuestionAnswer>(),
                    CorrectAnswer = review?.CorrectAnswer ?? string.Empty,
                    Explanation = review?.Explanation
                });
            }
        }

        return lesson;
    }

    /// <summary>
    /// Returns the text of one cloud JSON file, or null. Unless the preference is BundledOnly, it
    /// first decrypts the downloaded copy under CloudSyncPaths. Unless the preference is
    /// DownloadedOnly, it then tries the resolved bundled root, then a freshly rescanned root if
    /// that one differs, then each candidate root through AppEnvironmentService. The first
    /// non-blank text wins, and any uncaught exception gives null.
    /// </summary>
    private static async Task<string?> ReadCloudJsonAsync(
        string relativePath,
        CloudJsonSourcePreference sourcePreference = CloudJsonSourcePreference.PreferDownloaded)
    {
        try
        {
            // The OS separator is used for filesystem paths. The AppEnvironmentService read
            // further down uses the original forward-slash path instead.
            var normalizedRelativePath = relativePath.Replace('/', Path.DirectorySeparatorChar);

            if (sourcePreference != CloudJsonSourcePreference.BundledOnly)
            {
                var downloadedPath = Path.Combine(CloudSyncPaths.GetCloudSchemaDataPath(), normalizedRelativePath);
                try
                {
                    var downloadedContent = await SecureContentManager.DecryptJsonWithMigrationAsync<string>(downloadedPath);
                    if (!string.IsNullOrWhiteSpace(downloadedContent))
                    {
                        return downloadedContent;
                    }
                }
                catch (Exception)
                {
                    // A failed downloaded read ends the lookup only for DownloadedOnly.
                    // PreferDownloaded falls through to the bundled sources.
                    if (sourcePreference == CloudJsonSourcePreference.DownloadedOnly)
                    {
                        return null;
                    }
                }
            }

            // This also covers a downloaded file that decrypted to blank text.
            if (sourcePreference == CloudJsonSourcePreference.DownloadedOnly)
            {
                return null;
            }

            string? rootDirectory = ResolveCloudLessonDataRootDirectory();

            if (!string.IsNullOrEmpty(rootDirectory))
            {
                var bundled = await TryReadBundledJsonFromRootAsync(rootDirectory, normalizedRelativePath);
                if (!string.IsNullOrWhiteSpace(bundled))
                {
                    return bundled;
                }

                // Blank text at the cached root clears it and probes again. The new root is tried
                // only when it differs, ignoring case, from the one that already failed.
                ClearResolvedRootCache();
                var rescannedRoot = ResolveCloudLessonDataRootDirectory();
                if (!string.IsNullOrEmpty(rescannedRoot) &&
                    !string.Equals(rescannedRoot, rootDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    bundled = await TryReadBundledJsonFromRootAsync(rescannedRoot, normalizedRelativePath);
                    if (!string.IsNullOrWhiteSpace(bundled))
                    {
                        return bundled;
                    }
                }
            }

            // Last resort when no root directory was found, or neither root had the file.
            foreach (var root in CloudRootCandidates)
            {
                var content = await AppEnvironmentService.ReadFileContentAsync($"{root}/{relativePath}");
                if (!string.IsNullOrWhiteSpace(content))
                {
                    return content;
                }
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Parses lesson JSON into a dictionary keyed by property name, compared case-insensitively, so
    /// a later key differing only in case overwrites an earlier one. Each entry is parsed on its
    /// own, so a bad lesson is skipped without losing the others. Blank text, unparsable JSON or a
    /// non-object root gives an empty dictionary.
    /// </summary>
    internal static Dictionary<string, Models.CloudLessonDocument> DeserializeDocuments(string? json, string sourceLabel)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new Dictionary<string, Models.CloudLessonDocument>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // Accepts either {"lessons": {"id1": {...}}} or {"id1": {...}}. If "lessons" exists
            // but is not an object, the outer object's properties, including "lessons" itself, are
            // read as entries.
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("lessons", out var lessonsElement) &&
                lessonsElement.ValueKind == JsonValueKind.Object)
            {
                root = lessonsElement;
            }

            if (root.ValueKind != JsonValueKind.Object)
            {
                return new Dictionary<string, Models.CloudLessonDocument>(StringComparer.OrdinalIgnoreCase);
            }

            var result = new Dictionary<string, Models.CloudLessonDocument>(StringComparer.OrdinalIgnoreCase);
            int invalidLessonEntries = 0;
            int invalidEntryLogCount = 0;
            // An entry is kept only if it deserializes and its review questions pass the rules in
            // DeserializeLessonWithTolerantReviewQuestions.
            foreach (var property in root.EnumerateObject())
            {
                try
                {
                    var lesson = DeserializeLessonWithTolerantReviewQuestions(
                        property.Value,
                        sourceLabel,
                        property.Name);

                    if (lesson == null)
                    {
                        invalidLessonEntries++;
                        continue;
                    }

                    // A blank LessonId is filled from the property name, so every returned
                    // document carries an id.
                    if (string.IsNullOrWhiteSpace(lesson.LessonId))
                    {
                        lesson.LessonId = property.Name;
                    }

                    result[property.Name] = lesson;
                }
                catch (Exception)
                {
                    invalidLessonEntries++;
                    if (invalidEntryLogCount < 3)
                    {
                        invalidEntryLogCount++;
                    }
                }
            }

            return result;
        }
        catch (Exception)
        {
            return new Dictionary<string, Models.CloudLessonDocument>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Deserializes one lesson while keeping bad review questions from failing the whole lesson.
    /// The reviewQuestions property is removed before the lesson itself is deserialized, and each
    /// question is then parsed and validated separately. A non-array reviewQuestions, or an array
    /// where no entry is valid, throws, which makes DeserializeDocuments drop the lesson.
    /// </summary>
    private static Models.CloudLessonDocument? DeserializeLessonWithTolerantReviewQuestions(
        JsonElement lessonElement,
        string sourceLabel,
        string lessonKey)
    {
        // Re-parsing into a mutable JsonObject allows the property to be removed. A non-object
        // entry throws here.
        var lessonNode = JsonNode.Parse(lessonElement.GetRawText()) as JsonObject
            ?? throw new JsonException("Lesson entry must be a JSON object.");

        var reviewQuestionsProperty = lessonNode
            .FirstOrDefault(property => string.Equals(property.Key, "reviewQuestions", StringComparison.OrdinalIgnoreCase));
        // FirstOrDefault on no match returns a default pair with a null Key, which is how a
        // missing property is detected.
        var reviewQuestionsNode = reviewQuestionsProperty.Key == null ? null : reviewQuestionsProperty.Value;

        if (reviewQuestionsProperty.Key != null)
        {
            // The name is matched case-insensitively, so the actual key spelling found is the one
            // removed.
            lessonNode.Remove(reviewQuestionsProperty.Key);
        }

        var document = JsonSerializer.Deserialize<Models.CloudLessonDocument>(
            lessonNode.ToJsonString(),
            JsonOptions) ?? throw new JsonException("Lesson entry deserialized to null.");

        // Always replaced with a fresh list, so ReviewQuestions is non-null even when the lesson
        // has none.
        document.ReviewQuestions = new List<Models.CloudReviewQuestion>();

        if (reviewQuestionsNode == null)
        {
            return document;
        }

        if (reviewQuestionsNode is not JsonArray reviewArray)
        {
            throw new JsonException("reviewQuestions must be an array when present.");
        }

        int invalidReviewEntries = 0;
        // For example, with three questions where one is invalid, two are kept. An empty array
        // keeps the lesson with no questions.
        foreach (var questionNode in reviewArray)
        {
            try
            {
                var question = questionNode == null
                    ? null
                    : JsonSerializer.Deserialize<Models.CloudReviewQuestion>(
                        questionNode.ToJsonString(),
                        JsonOptions);

                if (!IsValidReviewQuestion(question))
                {
                    invalidReviewEntries++;
                    continue;
                }

                document.ReviewQuestions.Add(question!);
            }
            catch (Exception)
            {
                invalidReviewEntries++;
            }
        }

        // Only a non-empty array where every question fails rejects the lesson. Three declared
        // questions that are all invalid throw here.
        if (reviewArray.Count > 0 && document.ReviewQuestions.Count == 0)
        {
            throw new JsonException(
                $"Lesson declares {reviewArray.Count} review question(s), but none are valid.");
        }

        return document;
    }

    /// <summary>
    /// Accepts a question with non-blank text and two to four answers, where each answer is a
    /// matrix or text and is not the "[Invalid Matrix]" marker. CorrectAnswer must name an existing
    /// answer slot.
    /// </summary>
    private static bool IsValidReviewQuestion(Models.CloudReviewQuestion? question)
    {
        if (question == null ||
            string.IsNullOrWhiteSpace(question.QuestionText) ||
            question.Answers == null ||
            question.Answers.Count < 2 ||
            question.Answers.Count > 4)
        {
            return false;
        }

        if (question.Answers.Any(answer =>
                answer == null ||
                !(answer.IsMatrix || answer.IsText) ||
                string.Equals(answer.Text, "[Invalid Matrix]", StringComparison.Ordinal)))
        {
            return false;
        }

        // Slot names run from answerA up to the answer count, compared after trimming and ignoring
        // case. With three answers, " ANSWERC " passes and answerD fails.
        return Enumerable.Range(0, question.Answers.Count)
            .Any(index => string.Equals(
                question.CorrectAnswer?.Trim(),
                $"answer{(char)('A' + index)}",
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads ordering ids from {"lessonIds": [...]} or a bare array. HasExplicitIds is true
    /// whenever such an array was found, even if it produced no ids, and false for blank or
    /// malformed JSON or any other shape.
    /// </summary>
    private static (List<string> LessonIds, bool HasExplicitIds) TryExtractOrderingLessonIds(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return (new List<string>(), false);
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            JsonElement idsElement;

            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("lessonIds", out var explicitIdsElement))
            {
                idsElement = explicitIdsElement;
            }
            else if (root.ValueKind == JsonValueKind.Array)
            {
                idsElement = root;
            }
            else
            {
                return (new List<string>(), false);
            }

            // A lessonIds property that is not an array counts as no explicit ids.
            if (idsElement.ValueKind != JsonValueKind.Array)
            {
                return (new List<string>(), false);
            }

            var lessonIds = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Non-string and blank items are dropped. Duplicates compare case-insensitively and
            // the first spelling is kept, so ["a", "A", 1, "b"] gives ["a", "b"].
            foreach (var element in idsElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.String)
                    continue;

                var value = element.GetString();
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                if (seen.Add(value))
                {
                    lessonIds.Add(value);
                }
            }

            return (lessonIds, true);
        }
        catch (Exception)
        {
            return (new List<string>(), false);
        }
    }

    /// <summary>
    /// Prefers the document's own LessonId. Otherwise it stores the dictionary key in the document
    /// and returns the key.
    /// </summary>
    private static string ResolveLessonId(string dictionaryKey, Models.CloudLessonDocument? document)
    {
        if (!string.IsNullOrWhiteSpace(document?.LessonId))
            return document.LessonId!;

        if (document != null && !string.IsNullOrWhiteSpace(dictionaryKey))
        {
            document.LessonId = dictionaryKey;
        }

        return dictionaryKey ?? string.Empty;
    }

    /// <summary>
    /// Walks up to 12 parent levels from each start directory. At each level it tries every
    /// candidate root, directly and under an QuadeLia folder. The first directory holding
    /// lessons/all_lessons.json, plain or encrypted, is cached.
    /// </summary>
    private static string? ResolveCloudLessonDataRootDirectory()
    {
        // Only the field access is locked. Two callers missing the cache can both probe the disk,
        // and the later result is stored.
        lock (_rootDirectoryCacheLock)
        {
            if (!string.IsNullOrEmpty(_cachedRootDirectory))
            {
                return _cachedRootDirectory;
            }
        }

        try
        {
            foreach (var startDirectory in GetBundledSearchStartDirectories())
            {
                DirectoryInfo? directory = new(startDirectory);
                // Depth 0 is the start directory itself. Nearer ancestors are tried before farther
                // ones, each candidate root is tried in order, and the plain location is checked
                // before the QuadeLia-nested one.
                for (int depth = 0; depth < 12 && directory != null; depth++, directory = directory.Parent)
                {
                    foreach (var root in CloudRootCandidates)
                    {
                        var relativeRoot = root.Replace('/', Path.DirectorySeparatorChar);
                        var candidate = Path.Combine(directory.FullName, relativeRoot);
                        if (Directory.Exists(candidate) && IsValidCloudLessonRootDirectory(candidate))
                        {
                            lock (_rootDirectoryCacheLock)
                            {
                                _cachedRootDirectory = candidate;
                            }

                            return candidate;
                        }

                        var repoNested = Path.Combine(directory.FullName, "QuadeLia", relativeRoot);
                        if (Directory.Exists(repoNested) && IsValidCloudLessonRootDirectory(repoNested))
                        {
                            lock (_rootDirectoryCacheLock)
                            {
                                _cachedRootDirectory = repoNested;
                            }

                            return repoNested;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // Non-fatal; path probing may fail on certain sandbox layouts.
        }

        return null;
    }

    /// <summary>
    /// A root is valid when lessons/all_lessons.json exists there as a plain or an encrypted file.
    /// Any probing exception counts as invalid.
    /// </summary>
    private static bool IsValidCloudLessonRootDirectory(string candidateRoot)
    {
        if (string.IsNullOrWhiteSpace(candidateRoot))
        {
            return false;
        }

        try
        {
            var lessonsFile = Path.Combine(candidateRoot, "lessons", "all_lessons.json");
            if (File.Exists(lessonsFile) || SecureContentManager.EncryptedFileExists(lessonsFile))
            {
                return true;
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    /// <summary>
    /// Blank decrypted text becomes null. Exceptions from the decrypt are not caught here, so
    /// ReadCloudJsonAsync's outer catch returns null for the whole read.
    /// </summary>
    private static async Task<string?> TryReadBundledJsonFromRootAsync(
        string rootDirectory,
        string normalizedRelativePath)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory))
        {
            return null;
        }

        var content = await SecureContentManager.DecryptJsonWithMigrationAsync<string>(
            Path.Combine(rootDirectory, normalizedRelativePath));
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        return content;
    }

    /// <summary>
    /// Collects existing start directories for root probing. The HashSet removes the same path
    /// reported by several APIs, ignoring case.
    /// </summary>
    private static IEnumerable<string> GetBundledSearchStartDirectories()
    {
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddDirectory(string? path)
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                directories.Add(path);
        }

        AddDirectory(AppContext.BaseDirectory);
        AddDirectory(AppDomain.CurrentDomain.BaseDirectory);
        AddDirectory(Environment.CurrentDirectory);

        try
        {
            // Environment.ProcessPath can be null. Path.GetDirectoryName then returns null, which
            // AddDirectory ignores.
            AddDirectory(Path.GetDirectoryName(Environment.ProcessPath));
        }
        catch
        {
            // Ignore failures while probing process paths.
        }

        return directories;
    }

    /// <summary>
    /// Forces the next ResolveCloudLessonDataRootDirectory call to probe the disk again.
    /// </summary>
    private static void ClearResolvedRootCache()
    {
        lock (_rootDirectoryCacheLock)
        {
            _cachedRootDirectory = null;
        }
    }

    /// <summary>
    /// Key for the lesson cache. As a struct, its default equality compares the subject, product
    /// and platform values.
    /// </summary>
    private readonly struct CloudLessonCacheKey
    {
        public CloudLessonCacheKey(Subject subject, CloudLessonProduct product, CloudLessonPlatform platform)
        {
            Subject = subject;
            Product = product;
            Platform = platform;
        }

        public Subject Subject { get; }
        public CloudLessonProduct Product { get; }
        public CloudLessonPlatform Platform { get; }
    }

    /// <summary>
    /// PreferDownloaded falls back to the bundled sources, while the other two values restrict the
    /// read to one source.
    /// </summary>
    private enum CloudJsonSourcePreference
    {
        PreferDownloaded,
        DownloadedOnly,
        BundledOnly
    }

    /// <summary>
    /// Property names match case-insensitively, and answers and answer lists use the model's custom
    /// converters.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions() => new()
    {
        PropertyNameCaseInsensitive = true,
        Converters =
        {
            new Models.ReviewQuestionAnswerConverter(),
            new Models.ReviewQuestionAnswerListConverter()
        }
    };

    /// <summary>
    /// A lesson passes when its product list contains All or the exact requested product.
    /// </summary>
    private static bool SupportsProduct(
        Models.CloudLessonDocument document,
        Subject subject,
        CloudLessonProduct product)
    {
        var products = CloudProductsFor(document, subject);
        return products.Contains(CloudLessonProduct.All) || products.Contains(product);
    }

    /// <summary>
    /// Same rule as SupportsProduct, applied to platforms.
    /// </summary>
    private static bool SupportsPlatform(
        Models.CloudLessonDocument document,
        Subject subject,
        CloudLessonPlatform platform)
    {
        var platforms = CloudPlatformsFor(document, subject);
        return platforms.Contains(CloudLessonPlatform.All) || platforms.Contains(platform);
    }

    /// <summary>
    /// A missing or empty targetProducts list falls back to inference from the subject. A list with
    /// only unrecognised values becomes All, so ["OAR", "xyz"] gives [Oar] and ["xyz"] gives [All].
    /// </summary>
    private static List<CloudLessonProduct> CloudProductsFor(Models.CloudLessonDocument document, Subject subject)
    {
        var raw = document?.Content?.TargetProducts;
        if (raw == null || raw.Count == 0)
        {
            return InferProductsForSubject(subject);
        }

        var products = new List<CloudLessonProduct>();
        foreach (var value in raw)
        {
            if (TryParseProduct(value, out var parsed))
            {
                products.Add(parsed);
            }
        }

        return products.Count == 0 ? new List<CloudLessonProduct> { CloudLessonProduct.All } : products;
    }

    /// <summary>
    /// Mirrors CloudProductsFor. A PerformanceBasedMeasuresBattery lesson with no
    /// supportedPlatforms infers iOS only, so the default Windows filter rejects it.
    /// </summary>
    private static List<CloudLessonPlatform> CloudPlatformsFor(Models.CloudLessonDocument document, Subject subject)
    {
        var raw = document?.Content?.PlatformSupport?.SupportedPlatforms;
        if (raw == null || raw.Count == 0)
        {
            return InferPlatformsForSubject(subject);
        }

        var platforms = new List<CloudLessonPlatform>();
        foreach (var value in raw)
        {
            if (TryParsePlatform(value, out var parsed))
            {
                platforms.Add(parsed);
            }
        }

        return platforms.Count == 0 ? new List<CloudLessonPlatform> { CloudLessonPlatform.All } : platforms;
    }

    /// <summary>
    /// Every inferred list contains Astb, so lessons without targetProducts always pass the default
    /// Astb product filter.
    /// </summary>
    private static List<CloudLessonProduct> InferProductsForSubject(Subject subject)
    {
        if (subject == Subject.AviationAndNauticalInformation || subject == Subject.PerformanceBasedMeasuresBattery)
        {
            return new List<CloudLessonProduct> { CloudLessonProduct.Astb };
        }

        return new List<CloudLessonProduct> { CloudLessonProduct.Oar, CloudLessonProduct.Astb };
    }

    /// <summary>
    /// PerformanceBasedMeasuresBattery is limited to iOS, and every other subject is allowed on all
    /// platforms.
    /// </summary>
    private static List<CloudLessonPlatform> InferPlatformsForSubject(Subject subject)
    {
        if (subject == Subject.PerformanceBasedMeasuresBattery)
        {
            return new List<CloudLessonPlatform> { CloudLessonPlatform.iOS };
        }

        return new List<CloudLessonPlatform> { CloudLessonPlatform.All };
    }

    /// <summary>
    /// Matches trimmed, upper-cased text, so " astb " maps to Astb.
    /// </summary>
    private static bool TryParseProduct(string? rawValue, out CloudLessonProduct product)
    {
        switch (rawValue?.Trim().ToUpperInvariant())
        {
            case "OAR":
                product = CloudLessonProduct.Oar;
                return true;
            case "ASTB":
                product = CloudLessonProduct.Astb;
                return true;
            case "AFOQT":
                product = CloudLessonProduct.Afoqt;
                return true;
            case "TBAS":
                product = CloudLessonProduct.Tbas;
                return true;
            case "SIFT":
                product = CloudLessonProduct.Sift;
                return true;
            case "ALL":
                product = CloudLessonProduct.All;
                return true;
            // The out value on failure is a placeholder that callers ignore because they check the
            // return value.
            default:
                product = CloudLessonProduct.Oar;
                return false;
        }
    }

    /// <summary>
    /// Matches trimmed, lower-cased text, so "macOS" maps to MacOS.
    /// </summary>
    private static bool TryParsePlatform(string? rawValue, out CloudLessonPlatform platform)
    {
        switch (rawValue?.Trim().ToLowerInvariant())
        {
            case "ios":
                platform = CloudLessonPlatform.iOS;
                return true;
            case "macos":
                platform = CloudLessonPlatform.MacOS;
                return true;
            case "windows":
                platform = CloudLessonPlatform.Windows;
                return true;
            case "android":
                platform = CloudLessonPlatform.Android;
                return true;
            case "all":
                platform = CloudLessonPlatform.All;
                return true;
            default:
                platform = CloudLessonPlatform.iOS;
                return false;
        }
    }

    private static bool TryParseSubject(string? rawValue, out Subject subject)
    {
        // Underscores and spaces are removed before lower-casing, so "Math_Skills", "math skills"
        // and "MATHSKILLS" all map to MathSkills.
        switch (rawValue?.Trim().Replace("_", string.Empty).Replace(" ", string.Empty).ToLowerInvariant())
        {
            case "overview":
                subject = Subject.Overview;
                return true;
            case "mathskills":
                subject = Subject.MathSkills;
                return true;
            case "readingcomprehension":
                subject = Subject.ReadingComprehension;
                return true;
            case "mechanicalcomprehension":
                subject = Subject.MechanicalComprehension;
                return true;
            case "aviationandnauticalinformation":
                subject = Subject.AviationAndNauticalInformation;
                return true;
            case "nafti":
                subject = Subject.NAFTI;
                return true;
            case "performancebasedmeasuresbattery":
                subject = Subject.PerformanceBasedMeasuresBattery;
                return true;
            case "birv":
                subject = Subject.BIRV;
                return true;
            // Unknown text reports false. Callers skip the document instead of treating it as
            // Overview.
            default:
                subject = Subject.Overview;
                return false;
        }
    }

    /// <summary>
    /// These suffixes form ordering file names, so their exact casing matters on case-sensitive
    /// file systems. An unmapped subject falls back to the overview ordering.
    /// </summary>
    private static string GetOrderingFileSuffix(Subject subject)
    {
        return subject switch
        {
            Subject.Overview => "overview",
            Subject.MathSkills => "mathSkills",
            Subject.ReadingComprehension => "readingComprehension",
            Subject.MechanicalComprehension => "mechanicalComprehension",
            Subject.AviationAndNauticalInformation => "aviationAndNauticalInformation",
            Subject.NAFTI => "NAFTI",
            Subject.PerformanceBasedMeasuresBattery => "performanceBasedMeasuresBattery",
            Subject.BIRV => "BIRV",
            _ => "overview"
        };
    }

    /// <summary>
    /// All in a lesson's list acts as a wildcard for the product filter.
    /// </summary>
    private enum CloudLessonProduct
    {
        Oar,
        Astb,
        Afoqt,
        Tbas,
        Sift,
        All
    }

    /// <summary>
    /// All in a lesson's list acts as a wildcard for the platform filter.
    /// </summary>
    private enum CloudLessonPlatform
    {
        iOS,
        MacOS,
        Windows,
        Android,
        All
    }
}
