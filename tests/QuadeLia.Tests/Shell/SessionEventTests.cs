/*
 * Checks how a SessionEvent becomes a document dictionary: eventType comes from the override, else
 * AppOpened becomes session_started, else the type name in lower case, such as appheartbeat.
 * Metadata adds keys but cannot replace reserved fields, and a blank uid is left out.
 */
using QuadeLia.Models.Analytics;
using Xunit;

namespace QuadeLia.Tests.Shell;

public class SessionEventTests
{
    [Theory]
    [InlineData(SessionEventType.AppOpened, null, "session_started")]
    [InlineData(SessionEventType.AppHeartbeat, null, "appheartbeat")]
    [InlineData(SessionEventType.AppOpened, "update_prompt_shown", "update_prompt_shown")]
    public void TheDocumentNamesTheEventByOverrideThenStartThenType(
        SessionEventType type, string? schemaOverride, string expected)
    {
        var sessionEvent = new SessionEvent { EventType = type, SchemaEventTypeOverride = schemaOverride };

        Assert.Equal(expected, sessionEvent.ToFirestoreDocument()["eventType"]);
    }

    [Fact]
    public void MetadataAddsKeysButNeverReplacesReservedFields()
    {
        var sessionEvent = new SessionEvent
        {
            EventId = "e1",
            Uid = "   ",
            Metadata = new Dictionary<string, object> { ["eventId"] = "forged", ["totalSessionMinutes"] = 5.0 }
        };

        // The forged eventId in metadata loses to the real one, while the new key
        // totalSessionMinutes is added.
        var doc = sessionEvent.ToFirestoreDocument();

        Assert.Equal("e1", doc["eventId"]);
        Assert.Equal(5.0, doc["totalSessionMinutes"]);
        // A uid made only of spaces leaves the key out entirely.
        Assert.False(doc.ContainsKey("uid"));
    }
}
