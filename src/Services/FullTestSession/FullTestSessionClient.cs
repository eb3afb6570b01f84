/*
 * Sends one Full Test session request over HTTP(S) for an owner and turns the outcome into a
 * FullTestSessionSendResult. SendAsync rechecks the owner authority around every await, fetches a
 * bearer token, and posts under an admission from the authority. On a 401 it refreshes the token
 * once and replays the same body once. When a journal is supplied, a request holding any op other
 * than config or list is first written to a hash-checked JSON file as possibly_sent, and is marked
 * endpoint_finished once the reply is final; the sign-out quiet checks read that file. Journals on
 * the same full path share one lock and one in-memory state.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadeLia.Models;
using Microsoft.UI.Dispatching;

namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// The HTTPS boundary for the Full Test session endpoint: owner-stamped
/// authority checks, one expired-token refresh, status mapping, reply decode.
/// </summary>
public sealed class FullTestSessionClient : IFullTestSessionTransport
{
    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly IFullTestSessionOwnerAuthority _authority;
    private readonly IFullTestSessionTokenSource _tokens;
    /// <summary>
    /// Stays null when the public constructor is used, so PostOnceAsync journals nothing for that
    /// instance.
    /// </summary>
    private readonly FullTestSessionSendJournal _sendJournal;
    public FullTestSessionClient(HttpClient http, Uri endpoint,
        IFullTestSessionOwnerAuthority authority,
        IFullTestSessionTokenSource tokens)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        // Only absolute URIs with the http or https scheme pass; relative URIs and other schemes
        // throw.
        if (!_endpoint.IsAbsoluteUri ||
            (_endpoint.Scheme != Uri.UriSchemeHttps &&
             _endpoint.Scheme != Uri.UriSchemeHttp))
        {
            // http is only legitimate as a localhost emulator endpoint.
            throw new ArgumentException(
                "The endpoint must be an absolute http(s) URI.",
                nameof(endpoint));
        }
        if (!string.IsNullOrEmpty(_endpoint.UserInfo))
        {
            throw new ArgumentException(
                "The endpoint must not carry credentials.", nameof(endpoint));
        }
    }

    /// <summary>
    /// Chains to the public constructor first, so the other arguments are checked before the
    /// journal's null check.
    /// </summary>
    internal FullTestSessionClient(HttpClient http, Uri endpoint,
        IFullTestSessionOwnerAuthority authority,
        IFullTestSessionTokenSource tokens,
        FullTestSessionSendJournal sendJournal)
        : this(http, endpoint, authority, tokens)
    {
        _sendJournal = sendJournal ??
            throw new ArgumentNullException(nameof(sendJournal));
    }

    public Uri Endpoint => _endpoint;
    internal FullTestSessionSendJournal SendJournal => _sendJournal;

    /// <summary>
    /// Throws only for a null request or for an op count or body size out of range; every owner and
    /// token problem comes back as a result instead. At most two posts happen per call.
    /// retryAttempt is passed through to Interpret, which uses it for retry decisions.
    /// </summary>
    public async Task<FullTestSessionSendResult> SendAsync(
        FullTestSessionRequest request,
        FullTestSessionOwnerToken owner,
        int retryAttempt = 0,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A missing owner is a result, not an exception; HttpStatus 0 in these results means no
        // HTTP exchange happened.
        if (owner is null || string.IsNullOrWhiteSpace(owner.OwnerUid))
        {
            return OwnerChanged("owner_missing");
        }
        // The pattern rejects both an empty op list and one above the protocol maximum. These are
        // caller errors, so they throw rather than return a status.
        if (request.Ops.Count is < 1 or > FullTestSessionProtocol.MaxOpsPerRequest)
        {
            throw new ArgumentException(
                "A request carries 1 to 20 ops.", nameof(request));
        }
        if (request.BodyBytes.Length > FullTestSessionProtocol.MaxBodyBytes)
        {
            throw new ArgumentException(
                "A request body is at most 262,144 bytes.", nameof(request));
        }
        // Checked before the token read, so a stale owner never costs a token fetch.
        if (!_authority.IsCurrent(owner))
        {
            return OwnerChanged("owner_changed");
        }

        var token = await _tokens.GetAsync(owner, cancellationToken)
            .ConfigureAwait(false);
        if (token is null || string.IsNullOrWhiteSpace(token.Token))
        {
            return UnauthorizedToken("no_token");
        }
        // A token that Matches rejects for this owner is reported as an owner change, not as
        // unauthorized.
        if (!FullTestSessionAccessToken.Matches(token, owner))
        {
            return OwnerChanged("owner_token_mismatch");
        }
        // The token read is the staleness check for the token itself.
        if (!_authority.IsCurrent(owner))
        {
            return OwnerChanged("owner_changed");
        }

        // A null Attempt means the authority refused admission, so nothing was posted.
        var first = await PostAdmittedAsync(request, owner, token.Token, cancellationToken)
            .ConfigureAwait(false);
        if (first is null)
        {
            return OwnerChanged("owner_changed");
        }
        // Any non-401 outcome goes straight to Interpret without a refresh, including a network
        // failure whose status is 0.
        if (first.StatusCode != HttpStatusCode.Unauthorized)
        {
            return Interpret(first, request, retryAttempt, false);
        }
        // The owner may have changed during the round trip, so this is rechecked before the
        // refresh.
        if (!_authority.IsCurrent(owner))
        {
            return OwnerChanged("owner_changed");
        }

        // Tri-state: null means admission was refused, false means the refresh failed, and true
        // means a new token should be available.
        bool? refreshed = await RefreshAdmittedAsync(owner, cancellationToken)
            .ConfigureAwait(false);
        if (refreshed is null)
        {
            return OwnerChanged("owner_changed");
        }
        if (!_authority.IsCurrent(owner))
        {
            return OwnerChanged("owner_changed");
        }
        // HttpStatus 401 here reports the first response, because the refresh itself produced no
        // HTTP status in this code.
        if (refreshed is false)
        {
            return new FullTestSessionSendResult
            {
                Status = FullTestSessionSendStatus.Unauthorized,
                HttpStatus = 401,
                Message = "refresh_failed",
            };
        }

        // Re-read after the refresh so the replay carries the renewed token rather than the
        // rejected one.
        var renewed = await _tokens.GetAsync(owner, cancellationToken)
            .ConfigureAwait(false);
        if (renewed is null || string.IsNullOrWhiteSpace(renewed.Token))
        {
            return UnauthorizedToken("no_token_after_refresh", refreshed: true);
        }
        if (!FullTestSessionAccessToken.Matches(renewed, owner))
        {
            return OwnerChanged("owner_token_mismatch");
        }
        if (!_authority.IsCurrent(owner))
        {
            return OwnerChanged("owner_changed");
        }

        // Exactly one auth-triggered retry: the admitted request replayed verbatim.
        var second = await PostAdmittedAsync(request, owner, renewed.Token, cancellationToken)
            .ConfigureAwait(false);
        if (second is null)
        {
            return OwnerChanged("owner_changed");
        }
        // A second 401 is final; no further refresh is tried, which limits each call to one
        // refresh.
        if (second.StatusCode == HttpStatusCode.Unauthorized)
        {
            return new FullTestSessionSendResult
            {
                Status = FullTestSessionSendStatus.Unauthorized,
                HttpStatus = 401,
                Message = "unauthorized_after_refresh",
                RefreshedToken = true,
            };
        }
        return Interpret(second, request, retryAttempt, true);
    }

    /// <summary>
    /// Because PostOnceAsync is async, the using block disposes the admission as soon as that
    /// method yields its task. The admission therefore covers the synchronous start, including the
    /// journal Begin write and request dispatch, but is released before the response is awaited.
    /// </summary>
    private async Task<Attempt?> PostAdmittedAsync(
        FullTestSessionRequest request,
        FullTestSessionOwnerToken owner, string token,
        CancellationToken cancellationToken)
    {
        // Declared outside the using block so the task outlives the admission.
        Task<Attempt>? posting;
        using (var admission = _authority.BeginAdmission(owner))
        {
            if (admission is null) return null;
            posting = PostOnceAsync(request, owner, token, cancellationToken);
        }
        return await posting.ConfigureAwait(false);
    }

    /// <summary>
    /// Same admission pattern as PostAdmittedAsync, written with try/finally. The null-conditional
    /// Dispose covers a refused admission.
    /// </summary>
    private async Task<bool?> RefreshAdmittedAsync(
        FullTestSessionOwnerToken owner,
        CancellationToken cancellationToken)
    {
        Task<bool>? refreshing;
        var admission = _authority.BeginAdmission(owner);
        try
        {
            if (admission is null) return null;
            refreshing = _tokens.RefreshAsync(owner, cancellationToken);
        }
        finally
        {
            admission?.Dispose();
        }
        return await refreshing.ConfigureAwait(false);
    }

    private static FullTestSessionSendResult OwnerChanged(string message) =>
        new()
        {
            Status = FullTestSessionSendStatus.OwnerChanged,
            HttpStatus = 0,
            Message = message,
        };

    /// <summary>
    /// No request was sent in these cases, so HttpStatus is 0, unlike the 401 results built from a
    /// server reply.
    /// </summary>
    private static FullTestSessionSendResult UnauthorizedToken(
        string message,
        bool refreshed = false) => new()
    {
        Status = FullTestSessionSendStatus.Unauthorized,
        HttpStatus = 0,
        Message = message,
        RefreshedToken = refreshed,
    };

    /// <summary>
    /// Builds and sends one POST, journals it when the request carries non-list ops, and folds
    /// transport failures into an Attempt with status 0. Cancellation by the caller still
    /// propagates.
    /// </summary>
    private async Task<Attempt> PostOnceAsync(FullTestSessionRequest request,
        FullTestSessionOwnerToken owner,
        string token, CancellationToken cancellationToken)
    {
        var message = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            // Exact ping bytes on every replay, auth and retry alike.
            Content = new ByteArrayContent(request.CopyBodyBytes()),
        };
        // The finally disposes the message on every path, including cancellation before the send.
        try
        {
            message.Content.Headers.ContentType =
                new MediaTypeHeaderValue("application/json");
            message.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", token);
            // Checked before journaling, so a call cancelled up front writes no possibly_sent
            // entry.
            cancellationToken.ThrowIfCancellationRequested();
            // For example, ops [config, list] give false and are not journaled, while [list, X]
            // gives true.
            bool started = request.Ops.Any(op =>
                op.Op != "config" && op.Op != "list");
            // Begin writes to disk before the send; if it throws, for example because the journal
            // is unreadable, the exception leaves SendAsync and nothing is sent. The using
            // disposes the lease when this method exits, whether or not Finish ran.
            using var tracked = started
                ? _sendJournal?.Begin(owner, _endpoint, request)
                : null;
            try
            {
                // ResponseContentRead buffers the whole body before SendAsync returns, so the read
                // below does not wait on the network again.
                using var response = await _http.SendAsync(
                    message, HttpCompletionOption.ResponseContentRead,
                    cancellationToken).ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync(cancellationToken)
                    .ConfigureAwait(false);
                var attempt = new Attempt(response.StatusCode, body);
                // Only final outcomes replace possibly_sent. A 429, 5xx or 404 reply leaves the
                // entry open, so the owner stays not quiet.
                if (tracked is not null && IsEndpointFinished(attempt, request))
                {
                    tracked.Finish((int)response.StatusCode, body);
                }
                return attempt;
            }
            catch (OperationCanceledException)
                when (!cancellationToken.IsCancellationRequested)
            {
                // The when filter separates an HttpClient timeout (caller token not cancelled)
                // from caller cancellation, which is rethrown.
                return new Attempt(0, string.Empty, "timeout");
            }
            catch (HttpRequestException ex)
            {
                // Interpret maps status 0 to NetworkError and shows this message.
                return new Attempt(0, string.Empty, ex.Message);
            }
        }
        finally
        {
            message.Dispose();
        }
    }

    /// <summary>
    /// 400, 401 and 403 count as final whatever the body holds. A 200 counts only if the reply
    /// decodes, validates against the request and has no result with reason transient. Every other
    /// status, including 0, does not.
    /// </summary>
    private static bool IsEndpointFinished(Attempt attempt,
        FullTestSessionRequest request)
    {
        if (attempt.StatusCode is HttpStatusCode.BadRequest
            or HttpStatusCode.Unauthorized
            or HttpStatusCode.Forbidden)
        {
            return true;
        }
        if (attempt.StatusCode != HttpStatusCode.OK)
        {
            return false;
        }
        try
        {
            var reply = FullTestSessionReply.Decode(attempt.Body);
            return FullTestSessionOutboxState.TryValidateReply(
                    request, reply, out _) &&
                !reply.Results.Any(result => result.Reason == "transient");
        }
        catch (FullTestSessionProtocolException)
        {
            return false;
        }
    }

    /// <summary>
    /// The order of checks decides overlaps. For example, 429 is caught before the 5xx branch, 503
    /// gives Retryable server_error, 404 gives Retryable endpoint_unavailable, 409 gives Rejected
    /// with the body's error code, and the synthetic status 0 reaches NetworkError.
    /// </summary>
    private static FullTestSessionSendResult Interpret(Attempt attempt,
        FullTestSessionRequest request,
        int attemptIndex,
        bool refreshed)
    {
        int http = (int)attempt.StatusCode;
        if (attempt.StatusCode == HttpStatusCode.OK)
        {
            FullTestSessionReply reply;
            try
            {
                reply = FullTestSessionReply.Decode(attempt.Body);
            }
            catch (FullTestSessionProtocolException ex)
            {
                return new FullTestSessionSendResult
                {
                    Status = FullTestSessionSendStatus.InvalidReply,
                    HttpStatus = http,
                    Message = ex.Message,
                    RefreshedToken = refreshed,
                };
            }
            // A count mismatch still returns InvalidReply, but the decoded reply is attached for
            // inspection.
            if (reply.Results.Count != request.Ops.Count)
            {
                return new FullTestSessionSendResult
                {
                    Status = FullTestSessionSendStatus.InvalidReply,
                    HttpStatus = http,
                    Message = "result_count_mismatch",
                    Reply = reply,
                    RefreshedToken = refreshed,
                };
            }
            return FullTestSessionSendResult.FromReply(
                reply, attemptIndex, refreshed);
        }
        if (attempt.StatusCode == HttpStatusCode.Unauthorized)
        {
            return new FullTestSessionSendResult
            {
                Status = FullTestSessionSendStatus.Unauthorized,
                HttpStatus = http,
                Message = "unauthorized",
                RefreshedToken = refreshed,
            };
        }
        if (attempt.StatusCode == HttpStatusCode.Forbidden)
        {
            return new FullTestSessionSendResult
            {
                Status = FullTestSessionSendStatus.Forbidden,
                HttpStatus = http,
                Message = ErrorCode(attempt.Body),
            };
        }
        // The retry decisions receive attemptIndex, which is the caller's retryAttempt.
        if (attempt.StatusCode == HttpStatusCode.TooManyRequests)
        {
            return new FullTestSessionSendResult
            {
                Status = FullTestSessionSendStatus.Retryable,
                HttpStatus = http,
                Retry = FullTestSessionRetryDecision.Retry(
                    attemptIndex, FullTestSessionRetryReason.RateLimited),
                Message = "rate_limited",
            };
        }
        if (http >= 500)
        {
            return new FullTestSessionSendResult
            {
                Status = FullTestSessionSendStatus.Retryable,
                HttpStatus = http,
                Retry = FullTestSessionRetryDecision.Retry(
                    attemptIndex, FullTestSessionRetryReason.ServerError),
                Message = "server_error",
            };
        }
        if (attempt.StatusCode == HttpStatusCode.NotFound)
        {
            return new FullTestSessionSendResult
            {
                Status = FullTestSessionSendStatus.Retryable,
                HttpStatus = http,
                Retry = FullTestSessionRetryDecision.Retry(
                    attemptIndex,
                    FullTestSessionRetryReason.EndpointUnavailable),
                Message = "endpoint_unavailable",
            };
        }
        // Any other positive status, such as 400 or 409, is a non-retryable rejection.
        if (http > 0)
        {
            return new FullTestSessionSendResult
            {
                Status = FullTestSessionSendStatus.Rejected,
                HttpStatus = http,
                Message = ErrorCode(attempt.Body),
            };
        }
        // Only status 0 attempts, meaning a timeout or an HttpRequestException, reach here.
        return new FullTestSessionSendResult
        {
            Status = FullTestSessionSendStatus.NetworkError,
            HttpStatus = 0,
            Retry = FullTestSessionRetryDecision.Retry(
                attemptIndex, FullTestSessionRetryReason.Network),
            Message = attempt.Error ?? "network_error",
        };
    }

    /// <summary>
    /// The endpoint's `error` discriminator, or a fixed token for a body
    /// that is not the expected JSON object. Prose bodies are never surfaced.
    /// </summary>
    private static string ErrorCode(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return "empty_body";
        }
        try
        {
            using var document = JsonDocument.Parse(body);
            // Only a string-valued error property counts. {"error":"quota"} gives "quota", while
            // {"error":5} or a top-level array gives non_json_body even though they are JSON.
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.String)
            {
                return error.GetString() ?? "error";
            }
        }
        catch (JsonException)
        {
            // Not JSON at all: fall through to the fixed token.
        }
        return "non_json_body";
    }

    /// <summary>
    /// Body is coalesced to empty, so Interpret and ErrorCode never see null; Error is set only for
    /// the status 0 attempts.
    /// </summary>
    private sealed class Attempt(HttpStatusCode statusCode, string body,
        string? error = null)
    {
        public HttpStatusCode StatusCode { get; } = statusCode;
        public string Body { get; } = body ?? string.Empty;
        public string? Error { get; } = error;
    }
}

internal sealed class FullTestSessionSendJournal
{
    private readonly string _path;
    private readonly PathState _state;
    /// <summary>
    /// Static and case-insensitive, so every journal on the same file in this process shares one
    /// PathState and its lock, even when the path differs only in case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PathState> Paths = new(
        StringComparer.OrdinalIgnoreCase);

    internal FullTestSessionSendJournal(string path)
    {
        // GetFullPath makes a relative path and its absolute form map to the same PathState.
        _path = Path.GetFullPath(path ?? throw new ArgumentNullException(nameof(path)));
        _state = Paths.GetOrAdd(_path, _ => new PathState());
    }

    /// <summary>
    /// Gate serializes each read-modify-write of the file. Active tracks unfinished leases, keyed
    /// by attempt id, for WaitForQuietAsync.
    /// </summary>
    private sealed class PathState
    {
        internal readonly object Gate = new();
        /// <summary>
        /// Once the file has been read or written, a missing file becomes an error instead of an
        /// empty history.
        /// </summary>
        internal bool ObservedFile;
        /// <summary>
        /// Sticky: after one failed Read, every later Read on this path throws for the rest of the
        /// process.
        /// </summary>
        internal bool Unreadable;
        internal readonly Dictionary<string, (string Owner, TaskCompletionSource<bool> Done)> Active = new();
    }

    /// <summary>
    /// Data holds the serialized entry list, and Hash is the hex SHA-256 of Data's UTF-8 bytes;
    /// Read accepts only Version 1.
    /// </summary>
    public sealed class Envelope
    {
        public int Version { get; set; }
        public string? Data { get; set; }
        public string? Hash { get; set; }
    }

    /// <summary>
    /// Body is the base64 request bytes and BodyHash their hash. Phase is one of possibly_sent,
    /// endpoint_finished, local_baseline or legacy_unknown.
    /// </summary>
    public sealed class Entry
    {
        public string? AttemptId { get; set; }
        public string? RunId { get; set; }
        public string? Owner { get; set; }
        public long Generation { get; set; }
        public long Epoch { get; set; }
        public string? Endpoint { get; set; }
        public string? Body { get; set; }
        public string? BodyHash { get; set; }
        public string? Phase { get; set; }
        public int HttpStatus { get; set; }
        public string? Receipt { get; set; }
    }

    /// <summary>
    /// Convert.ToHexString yields uppercase hex, and Read compares hashes with ordinal equality
    /// against this same output.
    /// </summary>
    private static string Hash(byte[] bytes) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));

    private List<Entry> Read()
    {
        if (_state.Unreadable)
        {
            throw new IOException("Full Test admission history is unreadable.");
        }
        try
        {
            string raw;
            try
            {
                raw = File.ReadAllText(_path);
            }
            catch (FileNotFoundException) when (!_state.ObservedFile) { return []; }
            catch (DirectoryNotFoundException) when (!_state.ObservedFile) { return []; }
            _state.ObservedFile = true;
            var envelope = JsonSerializer.Deserialize<Envelope>(raw);
            // A null envelope, a wrong version, missing data or a hash mismatch all reject the
            // whole file.
            if (envelope?.Version != 1 || envelope.Data is null ||
                envelope.Hash != Hash(Encoding.UTF8.GetBytes(envelope.Data)))
            {
                throw new IOException("Invalid Full Test admission envelope.");
            }
            var entries = JsonSerializer.Deserialize<List<Entry>>(envelope.Data);
            if (entries is null)
            {
                throw new IOException("Missing Full Test admission entries.");
            }
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in entries)
            {
                // Each entry needs a unique N-format GUID id, a non-blank owner, an absolute
                // endpoint, and base64 Body matching BodyHash. Baseline and legacy entries need an
                // uppercase UUID run id and the local-history urn. endpoint_finished needs a
                // receipt and status 200, 400, 401 or 403. Other phases need status 0 and no
                // receipt.
                if (entry is null ||
                    !Guid.TryParseExact(entry.AttemptId, "N", out _) ||
                    !ids.Add(entry.AttemptId!) ||
                    string.IsNullOrWhiteSpace(entry.Owner) ||
                    !Uri.TryCreate(entry.Endpoint, UriKind.Absolute, out _) ||
                    entry.Body is null ||
                    entry.BodyHash != Hash(Convert.FromBase64String(entry.Body)) ||
                    (entry.Phase != "possibly_sent" &&
                     entry.Phase != "endpoint_finished" &&
                     entry.Phase != "local_baseline" &&
                     entry.Phase != "legacy_unknown" ||
                     ((entry.Phase == "local_baseline" ||
                       entry.Phase == "legacy_unknown") &&
                      (!FullTestSessionProtocol.IsUpperUuid(entry.RunId) ||
                       entry.Endpoint != "urn:fulltest:local-history")) ||
                     (entry.Phase == "endpoint_finished" &&
                      (entry.Receipt is null ||
                       entry.HttpStatus is not (200 or 400 or 401 or 403)) ||
                      (entry.Phase != "endpoint_finished" &&
                       (entry.HttpStatus != 0 || entry.Receipt is not null)))))
                {
                    throw new IOException("Invalid Full Test admission entry.");
                }
            }
            return entries;
        }
        catch
        {
            _state.Unreadable = true;
            throw;
        }
    }

    /// <summary>
    /// Callers hold Gate. The envelope goes to a .tmp file, is flushed to disk, and is then moved
    /// over the journal, so readers see either the old file or the new one whole.
    /// </summary>
    private void Write(List<Entry> entries)
    {
        string data = JsonSerializer.Serialize(entries);
        var envelope = new Envelope
        {
            Version = 1,
            Data = data,
            Hash = Hash(Encoding.UTF8.GetBytes(data)),
        };
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        string next = _path + ".tmp";
        using (var stream = new FileStream(
            next, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, envelope);
            stream.Flush(true);
        }
        File.Move(next, _path, overwrite: true);
        _state.ObservedFile = true;
    }

    /// <summary>
    /// Adds at most one baseline entry per owner and run pair; a second call with the same record
    /// returns without writing.
    /// </summary>
    internal void ObserveRun(FullRunRecord record)
    {
        lock (_state.Gate)
        {
        var entries = Read();
        if (entries.Any(entry => entry.Owner == record.OwnerUid &&
            entry.RunId == record.RunId))
        {
            return;
        }
        // Records read before the ownership change have no mutation proof.
        // Retain their pending operation, never fabricate an endpoint receipt,
        // and let a future sign-out demand a quiet proof for this owner.
        var cloud = record.Cloud;
        // False when Cloud is null. Otherwise true for an active batch, a revision newer than the
        // remote one, or any trace of an earlier exchange: a reply time, a nonzero retry, start op
        // JSON, a blocked error or a last failure.
        bool activeAttempt = cloud is not null &&
            (cloud.ActiveBatch is not null ||
             HasRevisionNotFromAServerRead(record) ||
             !(!cloud.LastReplyAtUtc.HasValue &&
              cloud.RetryAttempt == 0 &&
              cloud.StartOpJson is null &&
              cloud.BlockedError is null &&
              cloud.LastFailure is null));
        // Acknowledged or frozen pending ops also mark the run legacy_unknown even without cloud
        // activity.
        bool legacyUnknown = activeAttempt ||
            record.PendingOps.Any(op => op.Acknowledged ||
                !string.IsNullOrEmpty(op.FrozenJson));
        // An empty Body decodes to zero bytes, so BodyHash of an empty array passes Read's body
        // check. Epoch is left at 0.
        entries.Add(new Entry
        {
            AttemptId = Guid.NewGuid().ToString("N"),
            RunId = record.RunId,
            Owner = record.OwnerUid,
            Generation = record.Generation,
            Endpoint = "urn:fulltest:local-history",
            Body = "",
            BodyHash = Hash([]),
            Phase = legacyUnknown ? "legacy_unknown" : "local_baseline",
        });
        Write(entries);
        }
    }

    /// <summary>
    /// Revision 5 with remote revision 3 gives true, revision 5 with no remote record gives true,
    /// and revision 0 gives false.
    /// </summary>
    private static bool HasRevisionNotFromAServerRead(FullRunRecord record)
    {
        int revision = record.Cloud?.Revision ?? 0;
        return revision != 0 && (record.Remote is null ||
            revision > record.Remote.Revision);
    }

    /// <summary>
    /// An owner is quiet unless it has a possibly_sent entry, or a legacy_unknown entry whose run
    /// is absent from settledRunIds (compared case-insensitively). A null set counts as empty, and
    /// any read failure answers not quiet.
    /// </summary>
    internal bool IsQuietForSignOut(string owner,
        IReadOnlyCollection<string> settledRunIds)
    {
        var settled = new HashSet<string>(
            settledRunIds ?? Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);
        lock (_state.Gate)
        {
        try
        {
            return !Read().Any(entry => entry.Owner == owner &&
                (entry.Phase == "possibly_sent" ||
                 (entry.Phase == "legacy_unknown" &&
                  (string.IsNullOrEmpty(entry.RunId) ||
                   !settled.Contains(entry.RunId)))));
        }
        catch
        {
            return false;
        }
        }
    }

    /// <summary>Records the admission before its body leaves the app.</summary>
    internal Lease Begin(FullTestSessionOwnerToken owner, Uri endpoint,
        FullTestSessionRequest request)
    {
        lock (_state.Gate)
        {
        // Read can throw before anything is written, so a failed Begin leaves the file and Active
        // unchanged.
        var entries = Read();
        var admitted = new Entry
        {
            AttemptId = Guid.NewGuid().ToString("N"),
            Owner = owner.OwnerUid,
            Generation = owner.Generation,
            Epoch = owner.Epoch,
            Endpoint = endpoint.AbsoluteUri,
            Body = Convert.ToBase64String(request.CopyBodyBytes()),
            BodyHash = Hash(request.CopyBodyBytes()),
            Phase = "possibly_sent",
        };
        entries.Add(admitted);
        Write(entries);
        // RunContinuationsAsynchronously keeps waiters from resuming inline while Dispose holds
        // Gate.
        var done = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _state.Active.Add(admitted.AttemptId!, (admitted.Owner!, done));
        return new Lease(this, admitted);
        }
    }

    /// <summary>
    /// Stricter than IsQuietForSignOut: every legacy_unknown entry blocks quiet, settled or not.
    /// </summary>
    internal bool IsQuiet(string owner)
    {
        lock (_state.Gate)
        {
        try
        {
            return !Read().Any(entry => entry.Owner == owner &&
                (entry.Phase == "possibly_sent" ||
                 entry.Phase == "legacy_unknown"));
        }
        catch
        {
            return false;
        }
        }
    }

    /// <summary>
    /// Leases are snapshotted under Gate and awaited outside it; leases begun afterwards are not
    /// waited on. An empty snapshot completes at once, and exceeding limit returns false.
    /// </summary>
    internal async Task<bool> WaitForQuietAsync(string owner, TimeSpan limit)
    {
        Task[] active;
        lock (_state.Gate)
        {
            active = _state.Active.Values
                .Where(value => value.Owner == owner)
                .Select(value => value.Done.Task)
                .ToArray();
        }
        try
        {
            await Task.WhenAll(active).WaitAsync(limit).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return false;
        }
        // Waiting only ends in-flight leases; the file must also show no open entries, for example
        // a possibly_sent entry from a lease disposed without Finish.
        return IsQuiet(owner);
    }

    /// <summary>
    /// Finish rewrites the entry's phase on disk. Dispose only releases waiters, so a lease
    /// disposed without Finish leaves its entry possibly_sent.
    /// </summary>
    internal sealed class Lease : IDisposable
    {
        private readonly FullTestSessionSendJournal _journal;
        private readonly Entry _entry;

        internal Lease(FullTestSessionSendJournal journal, Entry entry)
        {
            _journal = journal;
            _entry = entry;
        }

        internal void Finish(int status, string receipt)
        {
            lock (_journal._state.Gate)
            {
            var entries = _journal.Read();
            // Single throws if the id is missing; duplicates cannot occur because Read rejects
            // repeated ids.
            var entry = entries.Single(entry => entry.AttemptId == _entry.AttemptId);
            // The persisted entry must still equal the admitted copy field for field before a
            // receipt is attached to it.
            if (entry.Owner != _entry.Owner || entry.Generation != _entry.Generation ||
                entry.Epoch != _entry.Epoch || entry.Endpoint != _entry.Endpoint ||
                entry.Body != _entry.Body || entry.BodyHash != _entry.BodyHash)
            {
                throw new IOException("Full Test receipt does not match its admitted request.");
            }
            entry.Phase = "endpoint_finished";
            entry.HttpStatus = status;
            entry.Receipt = receipt;
            _journal.Write(entries);
            }
        }

        public void Dispose()
        {
            lock (_journal._state.Gate)
            {
            // Remove succeeds only once, so a second Dispose does not complete the task again.
            if (_journal._state.Active.Remove(_entry.AttemptId!, out var value))
            {
                value.Done.TrySetResult(true);
            }
            }
        }
    }
}

/// <summary>One page of the list operation under the response-size cap.</summary>
public sealed class FullTestSessionListPage
{
    /// <summary>
    /// Empty when Reply is set; FromError fills it instead.
    /// </summary>
    public string Error { get; init; } = string.Empty;
    public FullTestSessionReply? Reply { get; init; }

    public static FullTestSessionListPage FromReply(FullTestSessionReply reply) =>
        new() { Reply = reply };

    /// <summary>
    /// A null error becomes page_failed, so a failed page always has a non-empty Error.
    /// </summary>
    public static FullTestSessionListPage FromError(string error) =>
        new() { Error = error ?? "page_failed" };
}

/// <summary>
/// Everything a completed (or failed) list scan found. Conflicts are the
/// same-token disagreements; DeliveredSessions are the sessions as the
/// server delivered them, which the caller reduces through the preserve-only
/// merge for display (the delivered documents themselves never render).
/// </summary>
public sealed class FullTestSessionListScanResult
{
    /// <summary>The completed scan added or updated entries in the local
    /// mirror.</summary>
    public bool ChangedMirror => Completed && Added + Updated > 0;

    /// <summary>Whether a caller that observes completions should follow this
    /// scan up, and with what: <see cref="FullTestSessionScanFollowUp.Pull"/>
    /// after a mirror-changing completion; <see
    /// cref="FullTestSessionScanFollowUp.Refresh"/> after an unchanged
    /// completion that delivered sessions; otherwise None.</summary>
    public FullTestSessionScanFollowUp FollowUp =>
        ChangedMirror ? FullTestSessionScanFollowUp.Pull :
        Completed && DeliveredSessions.Count > 0
            ? FullTestSessionScanFollowUp.Refresh
            : FullTestSessionScanFollowUp.None;

    /// <summary>Bounded, non-secret reason when Completed is false.</summary>
    public string Error { get; init; } = string.Empty;
    public string Watermark { get; init; } = string.Empty;
    public string OwnerUid { get; init; } = string.Empty;
    /// <summary>
    /// Completed gates both ChangedMirror and FollowUp: an incomplete scan yields None even when
    /// Added is positive.
    /// </summary>
    public bool Completed { get; init; }
    public bool OwnerChanged { get; init; }
    public int Pages { get; init; }
    public int Sessions { get; init; }
    /// <summary>
    /// Defaults to an empty array, so FollowUp can read Count without a null check.
    /// </summary>
    public IReadOnlyList<FullTestSessionSessionDoc> DeliveredSessions
    { get; init; } = Array.Empty<FullTestSessionSessionDoc>();
    /// <summary>
    /// On a completed scan, Added 0 and Updated 2 give Pull, while Added 0 and Updated 0 with three
    /// delivered sessions give Refresh.
    /// </summary>
    public int Added { get; init; }
    public int Updated { get; init; }
    public int IgnoredLower { get; init; }
    public int Conflicts { get; init; }
    /// <summary>The final snapshot still disagreed with the published one:
    /// resync once from the start.</summary>
    public bool NeedsRescan { get; init; }
    /// <summary>The same-scan confirming re-read ran.</summary>
    public bool FollowUpRan { get; init; }
    /// <summary>The instance captured at the start of the scan.</summary>
    public long Generation { get; init; }
    public long Epoch { get; init; }
}
