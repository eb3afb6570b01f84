/*
 * Tests how a coaching availability reply is read and how the booking submit reacts to it.
 * CoachingAvailabilityReader calls the supplied function on each read and hands the reply to
 * CoachingAvailabilityRules. When a read fails, the page read keeps the last clear answer, while
 * the submit read returns null. CoachingSubmitGate turns an answer into what the booking screen
 * does next, and ConsultationPricing picks the price charged.
 */
using System.Text.Json;
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Coaching;

/// <summary>
/// Coaching availability as the coaching page and the booking submit read it
/// (PricingService.CoachingAvailability → CoachingAvailabilityReader → CoachingAvailabilityRules),
/// and the submit gate that decides whether a booking is sent.
/// </summary>
public class CoachingAvailabilityTests
{
    /// <summary>
    /// Builds a reader whose every read returns the given status and JSON; a status of 200 sets the
    /// reply's success flag.
    /// </summary>
    private static CoachingAvailabilityReader ReaderAnswering(int status, string json) =>
        new(_ => Task.FromResult(new CoachingAvailabilityReply(status == 200, status,
            JsonDocument.Parse(json).RootElement.Clone())), TimeSpan.FromSeconds(5));

    [Fact]
    public async Task PausedReplyShowsDashboardCopyAndIsKeptThroughALaterFailedRead()
    {
        var calls = 0;
        var reader = new CoachingAvailabilityReader(_ =>
        {
            calls++;
            if (calls > 1) throw new HttpRequestException("offline");
            return Task.FromResult(new CoachingAvailabilityReply(true, 200, JsonDocument.Parse(
                "{\"status\":\"ok\",\"coachingAvailable\":false,\"coachingTitle\":\"On leave\",\"coachingReturnText\":\"in May\"}").RootElement.Clone()));
        }, TimeSpan.FromSeconds(5));

        var first = await reader.ReadForPageAsync();
        Assert.False(first.IsAvailable);
        Assert.Equal("On leave", first.Title);
        // The reply has no message field, so Message is the rules' default, and the return text
        // appears after "Expected back: ".
        Assert.Equal(CoachingAvailabilityRules.DefaultMessage, first.Message);
        Assert.Equal("Expected back: in May", first.ExpectedBackLine);

        // The failed read keeps the last clear answer on the page, but gives the submit no answer.
        Assert.Same(first, await reader.ReadForPageAsync());
        Assert.Null(await reader.ReadForSubmitAsync());
    }

    [Theory]
    [InlineData(200, "{\"status\":\"ok\",\"coachingAvailable\":\"false\"}", true)]
    [InlineData(200, "{\"status\":\"ok\",\"coachingAvailable\":false,\"coachingAvailabilityUnknown\":true}", null)]
    [InlineData(200, "{\"status\":\"error\",\"coachingAvailable\":false}", null)]
    [InlineData(503, "{\"status\":\"ok\",\"coachingAvailable\":false}", null)]
    [InlineData(200, "{\"status\":\"ok\"}", true)]
    public void OnlyAnExplicitFalseOnAnOkReplyPauses(int status, string json, bool? available)
    {
        // Cases: the string "false" is not a JSON false and leaves coaching available, and a
        // missing field also reads as available. An unknown flag, an error status or HTTP 503
        // gives no answer at all (null). None of these answers blocks the submit.
        var answer = CoachingAvailabilityRules.ResolveWindowsReply(new CoachingAvailabilityReply(
            status == 200, status, JsonDocument.Parse(json).RootElement.Clone()));
        Assert.Equal(available, answer?.IsAvailable);
        Assert.False(CoachingAvailabilityRules.ShouldBlockSubmit(answer));
    }

    [Theory]
    [InlineData("Back soon", "Back soon")]
    [InlineData("  Back soon  ", "Back soon")]
    [InlineData("Line\nbreak", null)]
    [InlineData("", null)]
    public void DashboardTextIsUsedOnlyWhenItCanStandAlone(string text, string? expected)
    {
        // The text is trimmed, and both empty text and text with a line break give null.
        Assert.Equal(expected, CoachingAvailabilityRules.ValidText(JsonSerializer.SerializeToElement(text), 40));
    }

    [Fact]
    public async Task SubmitGateBlocksAPausedCourseAndProceedsWhenTheAnswerIsUnclear()
    {
        var gate = new CoachingSubmitGate();

        var paused = await gate.CheckAsync(ReaderAnswering(200, "{\"status\":\"ok\",\"coachingAvailable\":false}"), gate.Begin());
        Assert.False(paused.SendBooking);
        Assert.True(paused.ShowPausedPage);
        Assert.True(paused.RestoreSubmitButton);

        // A 500 reply gives no clear answer, so the booking goes ahead instead of being blocked.
        var unclear = await gate.CheckAsync(ReaderAnswering(500, "{}"), gate.Begin());
        Assert.True(unclear.SendBooking);
        Assert.True(unclear.ShowSubmittedScreen);
    }

    [Fact]
    public async Task SupersededOrDetachedAttemptStillSendsButShowsNothing()
    {
        var gate = new CoachingSubmitGate();
        var attempt = gate.Begin();
        // After Detach the earlier attempt's check still sends the booking but reports that
        // nothing is showing, so no submitted screen is shown.
        gate.Detach();

        var result = await gate.CheckAsync(ReaderAnswering(200, "{\"status\":\"ok\",\"coachingAvailable\":true}"), attempt, () => true);

        Assert.True(result.SendBooking);
        Assert.False(result.StillShowing);
        Assert.False(result.ShowSubmittedScreen);
    }

    [Theory]
    [InlineData(150, 99, 1, true, 99)]
    [InlineData(150, 99, -1, true, 150)]
    [InlineData(150, 99, null, true, 99)]
    [InlineData(150, null, null, true, 150)]
    [InlineData(150, 99, null, false, 150)]
    public void ConsultationPriceHonoursOnlyALiveSale(int basePrice, int? salePrice, int? endsInDays, bool onSale, int expected)
    {
        // Cases: a sale ending tomorrow charges 99, and a sale with no end date also keeps 99. A
        // sale that ended yesterday, a missing sale price, or onSale false each charge the base
        // 150.
        var pricing = new ConsultationPricing(basePrice, salePrice,
            endsInDays.HasValue ? DateTime.UtcNow.AddDays(endsInDays.Value) : null, onSale);
        Assert.Equal(expected, pricing.EffectivePrice);
    }
}
