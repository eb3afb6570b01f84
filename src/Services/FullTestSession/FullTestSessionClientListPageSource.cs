/*
 * Fetches one page of a full-session list. It wraps a single prepared list operation in a protocol
 * request and sends it through the transport for the given owner. Every outcome becomes a
 * FullTestSessionListPage rather than an exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeLia.Services.FullTestSession;

internal sealed class FullTestSessionClientListPageSource : IFullTestSessionListPageSource
{
    private readonly IFullTestSessionTransport _transport;
    private readonly FullTestSessionClientInfo _clientInfo;

    public FullTestSessionClientListPageSource(IFullTestSessionTransport transport, FullTestSessionClientInfo clientInfo)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        // A null client info falls back to a default instance instead of failing construction.
        _clientInfo = clientInfo ?? new FullTestSessionClientInfo();
    }

    public async Task<FullTestSessionListPage> FetchAsync(FullTestSessionPreparedOp listOp, FullTestSessionOwnerToken owner, CancellationToken cancellationToken)
    {
        FullTestSessionRequest request;
        try
        {
            request = FullTestSessionProtocol.BuildRequest(new[] { listOp }, _clientInfo);
        }
        catch (Exception ex)
        {
            // Request-building errors come back as an error page whose text starts with
            // "list_request: ".
            return FullTestSessionListPage.FromError("list_request: " + ex.Message);
        }

        FullTestSessionSendResult send;
        try
        {
            send = await _transport.SendAsync(request, owner, 0, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as an error page with the text "cancelled" rather than
            // being rethrown.
            return FullTestSessionListPage.FromError("cancelled");
        }
        catch (Exception ex)
        {
            return FullTestSessionListPage.FromError("list_transport: " + ex.Message);
        }

        if (send == null)
        {
            return FullTestSessionListPage.FromError("list_transport_null");
        }

        if (send.IsReply && send.Reply is not null)
        {
            return FullTestSessionListPage.FromReply(send.Reply);
        }

        // A reply flag without a reply body also ends here, with the send status and message in
        // the error text.
        return FullTestSessionListPage.FromError($"list_send_{send.Status}: {send.Message}");
    }
}
