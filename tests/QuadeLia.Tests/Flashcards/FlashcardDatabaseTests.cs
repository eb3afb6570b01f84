/*
 * Tests the flashcard DatabaseService against a fresh database file for each test instance. It
 * covers seeding the default decks on first use, including when several reads start together, and
 * lookup by subject index. It also covers adding, editing and deleting a card, and resetting one
 * subject's deck. Dispose deletes the file and ignores an IOException.
 */
using QuadeLia.Models;
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Flashcards;

/// <summary>
/// The flashcard store the list, add/edit and delete screens use, on a database file the test owns.
/// </summary>
public class FlashcardDatabaseTests : IDisposable
{
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), "quadelia-flashcards-" + Guid.NewGuid().ToString("N") + ".db3");
    private readonly DatabaseService _db;

    public FlashcardDatabaseTests()
    {
        _db = new DatabaseService(_dbPath);
    }

    public void Dispose()
    {
        // The service keeps its connection open; the file is removed under it.
        try { File.Delete(_dbPath); } catch (IOException) { }
    }

    [Fact]
    public async Task FirstUseSeedsTheDefaultDecksPerSubject()
    {
        var all = await _db.GetAllFlashcardsAsync();
        // The first read on an empty file seeds the defaults, so the total equals the number of
        // default cards.
        Assert.Equal(DefaultFlashcardData.GetDefaultFlashcards().Count, all.Count);

        // Valid subject indexes run from 0 to 3: index 0 reads "Math Skills" and index 3 reads
        // "Aviation and Nautical Information". Index 4 throws ArgumentException.
        var aviation = await _db.GetFlashcardsBySubjectIndexAsync(3);
        Assert.NotEmpty(aviation);
        Assert.All(aviation, card => Assert.Equal("Aviation and Nautical Information", card.Subject));
        await Assert.ThrowsAsync<ArgumentException>(() => _db.GetFlashcardsBySubjectIndexAsync(4));
    }

    [Fact]
    public async Task CallsTogetherOnFirstUseSeedTheDefaultsOnce()
    {
        // Four lookups start together on an unseeded file. The total checked below still equals
        // the default count, so the defaults are seeded only once.
        var decks = await Task.WhenAll(Enumerable.Range(0, 4).Select(index => _db.GetFlashcardsBySubjectIndexAsync(index)));

        var defaults = DefaultFlashcardData.GetDefaultFlashcards();
        Assert.Equal(defaults.Count, (await _db.GetAllFlashcardsAsync()).Count);
        Assert.Equal(defaults.Count(card => card.Subject == "Math Skills"), decks[0].Count);
    }

    [Fact]
    public async Task AddEditAndDeleteACard()
    {
        var before = await _db.GetFlashcardCountBySubjectAsync("Math Skills");

        await _db.AddFlashcardAsync(new Flashcard { Front = "2 + 2", Back = "4", Subject = "Math Skills" });
        // The newly added card is the first entry in subject 0's list, as the Front check
        // confirms.
        var added = (await _db.GetFlashcardsBySubjectIndexAsync(0))[0];
        Assert.Equal("2 + 2", added.Front);

        added.Back = "Four";
        await _db.UpdateFlashcardAsync(added);
        Assert.NotNull(await _db.GetFlashcardBySubjectAndTextAsync("Math Skills", "2 + 2", "Four"));

        // Deleting returns one affected row, and the count goes back to its earlier value.
        // Updating the deleted card then throws InvalidOperationException.
        Assert.Equal(1, await _db.DeleteFlashcardAsync(added));
        Assert.Equal(before, await _db.GetFlashcardCountBySubjectAsync("Math Skills"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _db.UpdateFlashcardAsync(added));
    }

    [Fact]
    public async Task ResettingOneSubjectRestoresItsDefaultsAndLeavesTheOthers()
    {
        await _db.AddFlashcardAsync(new Flashcard { Front = "Mine", Back = "Mine", Subject = "Math Skills" });
        await _db.AddFlashcardAsync(new Flashcard { Front = "Mine", Back = "Mine", Subject = "Reading Comprehension" });

        // Resetting index 0 removes the user's card from Math Skills and brings the deck back to
        // its default count. The user's Reading Comprehension card stays.
        await _db.ResetDefaultDeckForSubjectAsync(0);

        Assert.Null(await _db.GetFlashcardBySubjectAndTextAsync("Math Skills", "Mine", "Mine"));
        Assert.NotNull(await _db.GetFlashcardBySubjectAndTextAsync("Reading Comprehension", "Mine", "Mine"));
        Assert.Equal(
            DefaultFlashcardData.GetDefaultFlashcards().Count(card => card.Subject == "Math Skills"),
            await _db.GetFlashcardCountBySubjectAsync("Math Skills"));
    }
}
