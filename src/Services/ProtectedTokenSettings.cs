/*
 * Stores secret tokens in a shared settings dictionary in protected form, and gathers an account's
 * run records and session cards to decide which remote run-member rows get merged.
 * ProtectedTokenSettings keeps each token as Base64 of the protect callback's output under its key
 * plus ProtectedSuffix. It moves a plain legacy value into that form on first read, and all reads,
 * writes and removals share one static lock. PulledRunRows is built by Capture (or ForTests) and
 * loads owner records and session cards lazily, at most once per instance. RowsToMergeAsync then
 * uses both to pick the winning rows, and QuestionMetadata is a plain property bag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using QuadeLia.Services.FullTestSession;

namespace QuadeLia.Services;

internal sealed class ProtectedTokenSettings
{
    /// <summary>
    /// Appended to a key to name its protected entry, so key "auth" is stored as
    /// "auth.protected.v1"; the bare key holds only a legacy plain string that has not yet been
    /// migrated.
    /// </summary>
    internal const string ProtectedSuffix = ".protected.v1";
    internal ProtectedTokenSettings(IDictionary<string, object> settings, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        _settings = settings;
        _protect = protect;
        _unprotect = unprotect;
    }
    private readonly IDictionary<string, object> _settings;
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;
    /// <summary>
    /// Static, so every instance shares one lock even over different dictionaries; C# locks are
    /// reentrant, so ReadCore can call Write on the same thread without deadlocking.
    /// </summary>
    private static readonly object SyncRoot = new();
    internal string? Read(string key)
    {
        lock (SyncRoot) { return ReadCore(key); }
    }
    private string? ReadCore(string key)
    {
        // The protected entry wins; if it is corrupt (not a string, bad Base64, or unprotect
        // fails) the result is null, with no fallback to the legacy key, and any other exception
        // type reaches the caller.
        if (_settings.TryGetValue(key + ProtectedSuffix, out var protectedValue))
        {
            try { return Decode(protectedValue); }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException) { return null; }
        }
        if (!_settings.TryGetValue(key, out var legacy) || legacy is not string token) return null;
        // Write removes the legacy entry once migration succeeds; a migration failure is
        // swallowed, so the caller still gets the token and the legacy entry stays for a later
        // attempt.
        try { Write(key, token); } catch { }
        return token;
    }
    internal void Write(string key, string token)
    {
        lock (SyncRoot) { WriteCore(key, token); }
    }
    private void WriteCore(string key, string token)
    {
        var name = key + ProtectedSuffix;
        // The earlier protected value is remembered so that a failed write can restore it instead
        // of leaving a broken entry behind.
        var hadPrevious = _settings.TryGetValue(name, out var previous);
        try
        {
            _settings[name] = Convert.ToBase64String(_protect(Encoding.UTF8.GetBytes(token)));
            // Reading the stored value back and decoding it proves that protect and unprotect
            // round-trip before the plain copy is deleted.
            if (!_settings.TryGetValue(name, out var written) || Decode(written) != token)
                throw new CryptographicException("Protected token verification failed.");
        }
        catch
        {
            if (hadPrevious) _settings[name] = previous!;
            else _settings.Remove(name);
            throw;
        }
        // Reached only after verification passes, so the legacy plain copy disappears only once a
        // readable protected copy exists.
        _settings.Remove(key);
    }
    internal void Remove(string key)
    {
        lock (SyncRoot) { _settings.Remove(key); _settings.Remove(key + ProtectedSuffix); }
    }
    private string Decode(object value)
    {
        // Convert.FromBase64String throws FormatException on malformed text, which Read turns into
        // null in the same way as a CryptographicException.
        if (value is not string base64) throw new FormatException("Invalid protected token format.");
        return Encoding.UTF8.GetString(_unprotect(Convert.FromBase64String(base64)));
    }
}

internal sealed class PulledRunRows
{
    internal FullTestSessionReaderService? Reader { get; private init; }
    internal FullTestSessionOwnerToken? Token { get; private init; }
    internal string OwnerUid { get; private init; } = string.Empty;
    internal Func<bool> IsCurrent { get; private init; } = () => false;
    internal FullRunPulledLegStore PulledLegs { get; private init; } = FullRunPulledLegStore.Shared;

    private Func<System.Threading.Tasks.Task<IReadOnlyList<QuadeLia.Models.FullRunRecord>>>? _recordsLoader;

    /// <summary>
    /// Trims the account uid; an empty uid or a null reader leaves Token null, which makes Register
    /// and SessionCards do nothing.
    /// </summary>
    internal static PulledRunRows Capture(AccountSessionTracker.Snapshot session, Func<bool>? isCurrent)
    {
        var reader = FullTestSessionReaderService.Current;
        var owner = (session.Uid ?? string.Empty).Trim();
        return new PulledRunRows
        {
            Reader = reader,
            Token = owner.Length == 0 ? null : reader?.CaptureForSession(owner, session.Generation),
            OwnerUid = owner,
            IsCurrent = isCurrent ?? (() => false)
        };
    }

    internal static PulledRunRows ForTests(FullTestSessionReaderService? reader, FullTestSessionOwnerToken? token,
                                           string? ownerUid, Func<bool>? isCurrent, Func<System.Threading.Tasks.Task<IReadOnlyList<QuadeLia.Models.FullRunRecord>>>? records,
                                           FullRunPulledLegStore? legs)
    {
        return new PulledRunRows
        {
            Reader = reader,
            Token = token,
            OwnerUid = (ownerUid ?? string.Empty).Trim(),
            IsCurrent = isCurrent ?? (() => false),
            _recordsLoader = records,
            PulledLegs = legs ?? FullRunPulledLegStore.Shared
        };
    }

    /// <summary>
    /// Started at most once per instance; a faulted task stays cached, so every later call throws
    /// again inside the await and also returns null.
    /// </summary>
    private System.Threading.Tasks.Task<IReadOnlyList<QuadeLia.Models.FullRunRecord>> _ownerRecords;

    /// <summary>
    /// Returns null for an empty owner or a failed load, otherwise the records from the injected
    /// loader or from FullRunRecordStore.Shared.
    /// </summary>
    internal async System.Threading.Tasks.Task<IReadOnlyList<QuadeLia.Models.FullRunRecord>> OwnerRecordsAsync()
    {
        if (OwnerUid.Length == 0)
        {
            return null;
        }
        if (_ownerRecords == null)
        {
            _ownerRecords = _recordsLoader != null
                ? _recordsLoader()
                : FullRunRecordStore.Shared.LoadOwnerAsync(OwnerUid);
        }
        try
        {
            return await _ownerRecords;
        }
        catch (System.Exception)
        {
            return null;
        }
    }
    private IReadOnlyList<FullTestSessionCard> _sessionCards;
    private IReadOnlyList<FullTestSessionReferenceIndex> _sessionIndexes;

    /// <summary>
    /// The first call fixes both caches for the instance's lifetime: with no reader or token, a
    /// ReadFailed result or any exception, they hold empty lists and are never retried.
    /// </summary>
    internal IReadOnlyList<FullTestSessionCard> SessionCards()
    {
        if (_sessionCards != null) return _sessionCards;
        var cards = new List<FullTestSessionCard>();
        var indexes = new List<FullTestSessionReferenceIndex>();
        if (Reader != null && Token != null)
        {
            try
            {
                var read = Reader.ReadCards(System.Array.Empty<QuadeLia.Models.FullRunRecord>(), null, false, Token);
                if (read != null && !read.ReadFailed)
                {
                    // Null wrappers and wrappers with no Card are skipped, and only the inner
                    // cards are kept.
                    cards.AddRange(read.Cards.Where(card => card?.Card != null).Select(card => card.Card));
                    indexes.AddRange((read.ReferenceIndexes ?? System.Array.Empty<FullTestSessionReferenceIndex>()).Where(index => index != null));
                }
            }
            catch (System.Exception)
            {
                // An unreadable session store contributes nothing.
                cards.Clear();
                indexes.Clear();
            }
        }
        _sessionIndexes = indexes;
        _sessionCards = cards;
        return cards;
    }

    internal IReadOnlyList<FullTestSessionReferenceIndex> SessionReferenceIndexes()
    {
        // Called only to fill _sessionIndexes, which SessionCards sets on every path.
        SessionCards();
        return _sessionIndexes ?? System.Array.Empty<FullTestSessionReferenceIndex>();
    }

    internal void Register(IEnumerable<Dictionary<string, object>> runMembers)
    {
        if (Reader == null || Token == null)
        {
            return;
        }
        var keys = FullRunRemoteRowRules.RunStoreKeys(runMembers);
        if (keys.Count > 0)
        {
            Reader.RegisterRunStoreKeys(keys, Token);
        }
    }

    internal async System.Threading.Tasks.Task<List<Dictionary<string, object>>> RowsToMergeAsync(
        string category, List<Dictionary<string, object>> documents)
    {
        // Run-member documents are split off, and all other rows pass through unchanged; a batch
        // without run members returns before any records or sessions are touched.
        var rows = FullRunRemoteRowRules.WithoutRunMemberDocuments(documents, out var runMembers);
        if (runMembers.Count == 0)
        {
            return rows;
        }
        Register(runMembers);
        var records = await OwnerRecordsAsync();
        // IsCurrent is checked after the record load has finished, so a session that changed
        // during the await contributes no winners.
        var recordWinners = records != null && IsCurrent()
            ? FullRunRemoteRowRules.RecordWinnerRows(runMembers, OwnerUid, records)
            : new List<Dictionary<string, object>>();
        var sessionWinners = (OwnerUid.Length > 0 && IsCurrent())
            ? FullRunRemoteRowRules.SessionWinnerRows(runMembers, SessionCards(), SessionReferenceIndexes())
            : new List<Dictionary<string, object>>();
        var combined = FullRunRemoteRowRules.UnionWinnerRows(recordWinners, sessionWinners);
        // Session-only winners are found by reference identity, so UnionWinnerRows must return the
        // same row instances. For example, record winners {A} and session winners {B} give the
        // union {A, B} and legOnlyWinners {B}.
        var legOnlyWinners = combined.Where(w => !recordWinners.Any(r => ReferenceEquals(r, w))).ToList();
        // If the leg store declines to note the combined keys for this owner, the session-derived
        // winners are dropped and only record winners are merged.
        if (legOnlyWinners.Count > 0 && !PulledLegs.TryNote(OwnerUid, FullRunRemoteRowRules.RunStoreKeys(combined)))
        {
            combined = recordWinners;
            legOnlyWinners.Clear();
        }
        rows.AddRange(combined);
        return rows;
    }
}

public class QuestionMetadata
{
    public string Id { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public QuadeLia.Models.TestSubject Subject { get; set; }
    public QuadeLia.Models.QuestionDifficulty Difficulty { get; set; }
    public QuadeLia.Models.TestQuestionRelatedLesson? RelatedQuestion { get; set; }
    public string? RelatedQuestionSubcategory { get; set; }
    public int IndexInFile { get; set; }

    public QuadeLia.Models.QuestionSource Source { get; set; }
}
