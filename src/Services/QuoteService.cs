/*
 * Picks one of a fixed set of motivational quotes at random and returns it as an immutable record
 * of the text and an optional author.
 */
namespace QuadeLia.Services;

/// <summary>
/// Motivational quotes for the lesson-finished screen.
/// </summary>
public static class QuoteService
{
    public sealed record Quote(string QuoteText, string? Author);

    private static readonly Quote[] MotivationalQuotes =
    {
        new("Success is not final, failure is not fatal: it is the courage to continue that counts.", "Winston Churchill"),
        new("It always seems impossible until it's done.", "Nelson Mandela"),
        new("The expert in anything was once a beginner.", "Helen Hayes"),
        new("Well done is better than well said.", "Benjamin Franklin")
    };

    public static Quote GetRandomMotivationalQuote()
    {
        // Random.Shared.Next(4) yields 0 to 3, so every index is in range and each quote is
        // equally likely.
        return MotivationalQuotes[Random.Shared.Next(MotivationalQuotes.Length)];
    }
}
