/*
 * Holds one prepared op's serialized JSON with its identifying fields, and the request envelope
 * built from a list of such ops. Both store their JSON as UTF-8 byte arrays and hand readers a
 * read-only view or, for the body, a fresh copy.
 */
using System.Text;

namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// A locally prepared operation, held as UTF-8 JSON together with its opId.
/// </summary>
public sealed class FullTestSessionPreparedOp
{
    private readonly byte[] _json;

    /// <summary>
    /// Blank json, opId or op throw ArgumentException. Index stays null for ops that are not
    /// component ops. A null attemptId is stored as an empty string.
    /// </summary>
    public FullTestSessionPreparedOp(string json, string opId, string op,
        int? index = null, string? attemptId = null)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new ArgumentException("An op needs JSON.", nameof(json));
        if (string.IsNullOrWhiteSpace(opId))
            throw new ArgumentException("An op needs its opId.", nameof(opId));
        if (string.IsNullOrWhiteSpace(op))
            throw new ArgumentException("An op needs its name.", nameof(op));
        _json = Encoding.UTF8.GetBytes(json);
        OpId = opId;
        Op = op;
        Index = index;
        AttemptId = attemptId ?? string.Empty;
    }

    public string OpId { get; }
    public string Op { get; }
    public int? Index { get; }
    public string AttemptId { get; }
    /// <summary>
    /// Wraps the stored array without copying it. JsonText decodes the bytes again on each read,
    /// and ByteCount is the UTF-8 length.
    /// </summary>
    public ReadOnlyMemory<byte> JsonBytes => new(_json, 0, _json.Length);
    public string JsonText => Encoding.UTF8.GetString(_json);
    public int ByteCount => _json.Length;
}

public sealed class FullTestSessionClientInfo
{
    public string Platform { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
}

public sealed class FullTestSessionRequest
{
    private readonly byte[] _body;

    /// <summary>
    /// Ops and body must be non-null. ClientInfo is not checked, and BuildRequest passes a null
    /// client info through unchanged.
    /// </summary>
    public FullTestSessionRequest(IReadOnlyList<FullTestSessionPreparedOp> ops,
        FullTestSessionClientInfo clientInfo, byte[] body)
    {
        Ops = ops ?? throw new ArgumentNullException(nameof(ops));
        ClientInfo = clientInfo;
        _body = body ?? throw new ArgumentNullException(nameof(body));
    }

    public IReadOnlyList<FullTestSessionPreparedOp> Ops { get; }
    public FullTestSessionClientInfo ClientInfo { get; }
    public ReadOnlyMemory<byte> BodyBytes => new(_body, 0, _body.Length);

    /// <summary>
    /// Returns a clone, so a caller cannot change the body held here.
    /// </summary>
    public byte[] CopyBodyBytes() => (byte[])_body.Clone();
}
