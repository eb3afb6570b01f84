/*
 * Tests that a list scan whose reply reports a server pause still commits the page and records the
 * pause. The stub page source builds a single reply that answers the coordinator's own list op and
 * carries the paused flag. The pause is then read back through the mirror's effective config for
 * the same owner.
 */
using System.Text.Json.Nodes;
using QuadeLia.Services.FullTestSession;
using Xunit;
using static QuadeLia.Tests.FullRun.FullRunTestData;

namespace QuadeLia.Tests.FullRun;

public class FullTestSessionListCoordinatorTests
{
    [Fact]
    public async Task APausedListPageIsCommittedAndThePauseIsRecorded()
    {
        // A fresh temp folder per run keeps the mirror's files apart from other tests; the finally
        // block deletes it even when an assert throws.
        var dir = Directory.CreateTempSubdirectory("fullrun-list").FullName;
        try
        {
            var run = NewAcadRun();
            var authority = Authority();
            var owner = Capture(authority);
            var mirror = new FullTestSessionMirrorStore(dir, authority);
            // The mirror, the coordinator and the captured owner token are all built from the same
            // authority object, so the scan and the later config read refer to one owner.
            var coordinator = new FullTestSessionListCoordinator(mirror, new PausedPages(Session(run, 1)), authority);

            var scan = await coordinator.RequestScanAsync(owner);

            Assert.True(scan.Completed, scan.Error);
            Assert.Equal(1, scan.Sessions);
            // The pause is checked on the mirror, not on the scan result, so it must have been
            // written through to the stored config.
            var config = mirror.EffectiveConfig(owner);
            Assert.True(config.Paused);
            Assert.Equal("maintenance", config.PausedReason);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>One last page that answers the list op while the server reports a pause.</summary>
    private sealed class PausedPages(JsonObject session) : IFullTestSessionListPageSource
    {
        public Task<FullTestSessionListPage> FetchAsync(FullTestSessionPreparedOp listOp, FullTestSessionOwnerToken owner,
            CancellationToken cancellationToken)
        {
            // The result echoes listOp.OpId, so the reply answers the exact op the coordinator
            // prepared; "more" is false, which ends the listing after this page.
            var result = new JsonObject { ["opId"] = listOp.OpId, ["outcome"] = "applied", ["count"] = 1, ["more"] = false };
            // The session node is deep-cloned because a JsonNode can have only one parent, and
            // adding the shared node to a second reply would throw on a repeated fetch.
            var reply = Reply(new JsonArray(result), session.DeepClone().AsObject());
            reply["paused"] = true;
            reply["pausedReason"] = "maintenance";
            // The reply is serialized and passed through FullTestSessionReply.Decode, so the page
            // takes the same decoding path as text received from a server.
            return Task.FromResult(FullTestSessionListPage.FromReply(FullTestSessionReply.Decode(reply.ToJsonString())));
        }
    }
}
