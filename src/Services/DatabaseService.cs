/*
 * Stores flashcards in a local SQLite database and exposes async operations to read, add, update,
 * delete and reset them. Each flashcard method first awaits InitializeAsync, which creates the
 * Flashcard table and seeds default cards once per connection, guarded by a semaphore.
 * Subject-index methods map 0–3 to subject names and delegate to the name-based queries. The reset
 * methods replace cards with the default set from DefaultFlashcardData. ClearProgressTablesAsync
 * empties every user table except Flashcard. DeleteDatabaseFileForDebugAsync closes the
 * connection, deletes the file and opens a fresh connection that must be initialized again.
 */
using SQLite;
using QuadeLia.Models;

namespace QuadeLia.Services;

public class DatabaseService
{
    /// <summary>
    /// Opened in the constructor and replaced by DeleteDatabaseFileForDebugAsync, so every method
    /// reads this field at call time rather than caching it.
    /// </summary>
    private SQLiteAsyncConnection? _database;
    private bool _isInitialized = false;
    /// <summary>
    /// Single-slot semaphore used with _isInitialized as a double-checked lock, so concurrent first
    /// calls create and seed tables only once.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);
    private readonly string _dbPath;

    /// <summary>
    /// Tables that are left untouched when the progress tables are cleared.
    /// </summary>
    private static readonly HashSet<string> TablesKeptOnAccountChange =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "Flashcard"
        };

    public DatabaseService()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvveRa.db3"))
    {
    }

    /// <summary>
    /// The second argument is sqlite-net's storeDateTimeAsTicks flag. No table is created here;
    /// that waits for the first InitializeAsync call.
    /// </summary>
    internal DatabaseService(string dbPath)
    {
        _dbPath = dbPath;
        _database = new SQLiteAsyncConnection(dbPath, true);
    }
    
    private async Task InitializeAsync()
    {
        if (_isInitialized)
            return;

        await _initLock.WaitAsync();
        try
        {
            // Re-checked under the lock because another caller may have finished initialization
            // while this one waited.
            if (_isInitialized)
                return;

            // Create tables
            await _database.CreateTableAsync<Flashcard>();

            // Seed database with default data
            await SeedDatabaseAsync();

            // Set only after seeding succeeds, so an exception leaves the flag false and the next
            // call retries the whole initialization.
            _isInitialized = true;
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// Seeds only an empty table. If a user deletes every card, the defaults come back on the next
    /// initialization, such as a new instance or after the database file is deleted.
    /// </summary>
    private async Task SeedDatabaseAsync()
    {
        var existingFlashcards = await _database.Table<Flashcard>().CountAsync();
        if (existingFlashcards == 0)
        {
            var defaultFlashcards = DefaultFlashcardData.GetDefaultFlashcards();
            await _database.InsertAllAsync(defaultFlashcards);
        }
    }
    
    public async Task<List<Flashcard>> GetAllFlashcardsAsync()
    {
        await InitializeAsync();
        return await _database.Table<Flashcard>().ToListAsync();
    }
    
    public async Task<List<Flashcard>> GetFlashcardsBySubjectAsync(string subject)
    {
        await InitializeAsync();
        // Newest cards come first, assuming Ids grow with insertion order.
        return await _database.Table<Flashcard>()
            .Where(f => f.Subject == subject)
            .OrderByDescending(f => f.Id)
            .ToListAsync();
    }
    
    /// <summary>
    /// Accepts 0 to 3 and throws ArgumentException otherwise. The names must match the Subject
    /// values exactly, because matching is plain equality, and they must stay the same as the
    /// mapping in ResetDefaultDeckForSubjectAsync.
    /// </summary>
    public async Task<List<Flashcard>> GetFlashcardsBySubjectIndexAsync(int subjectIndex)
    {
        await InitializeAsync();
        
        // Map subject index to subject name
        string subject = subjectIndex switch
        {
            0 => "Math Skills",
            1 => "Reading Comprehension", 
            2 => "Mechanical Comprehension",
            3 => "Aviation and Nautical Information",
            _ => throw new ArgumentException($"Invalid subject index: {subjectIndex}")
        };
        
        return await GetFlashcardsBySubjectAsync(subject);
    }
    
    public async Task<int> AddFlashcardAsync(Flashcard flashcard)
    {
        try
        {
            await InitializeAsync();
            // Returns the number of rows inserted. The exception is logged and then rethrown
            // unchanged to the caller.
            return await _database.InsertAsync(flashcard);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error adding flashcard: {ex.Message}");
            throw;
        }
    }
    
    /// <summary>
    /// Looks the row up by Id first, so a missing card raises InvalidOperationException instead of
    /// silently returning 0 rows affected. That exception is logged and rethrown like any other.
    /// </summary>
    public async Task<int> UpdateFlashcardAsync(Flashcard flashcard)
    {
        try
        {
            await InitializeAsync();
            
            // Verify the flashcard exists in the database
            var existingFlashcard = await _database.Table<Flashcard>()
                .Where(f => f.Id == flashcard.Id)
                .FirstOrDefaultAsync();
                
            if (existingFlashcard == null)
            {
                throw new InvalidOperationException($"Flashcard with ID {flashcard.Id} not found in database");
            }
            
            // Update the flashcard
            var result = await _database.UpdateAsync(flashcard);
            System.Diagnostics.Debug.WriteLine($"Successfully updated flashcard {flashcard.Id}. Rows affected: {result}");
            
            return result;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error updating flashcard {flashcard.Id}: {ex.Message}");
            System.Diagnostics.Debug.WriteLine($"Stack trace: {ex.StackTrace}");
            throw;
        }
    }
    
    public async Task<int> DeleteFlashcardAsync(Flashcard flashcard)
    {
        try
        {
            await InitializeAsync();
            // Deletes by the card's primary key and returns the number of rows removed, which is 0
            // if the Id is no longer present.
            return await _database.DeleteAsync(flashcard);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error deleting flashcard: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Gets a flashcard by its content (subject, text and answer).
    /// </summary>
    public async Task<Flashcard?> GetFlashcardBySubjectAndTextAsync(string subject, string front, string back)
    {
        await InitializeAsync();
        // Matches subject, front and back exactly. If several cards match, only the first is
        // returned.
        return await _database.Table<Flashcard>()
            .Where(f => f.Subject == subject && f.Front == front && f.Back == back)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Deletes a flashcard by its content (subject, text and answer).
    /// </summary>
    public async Task<int> DeleteFlashcardBySubjectAndTextAsync(string subject, string front, string back)
    {
        await InitializeAsync();
        // Removes every duplicate with identical content. For example, three identical cards give
        // three single-row deletes and a result of 3.
        var flashcardsToDelete = await _database.Table<Flashcard>()
            .Where(f => f.Subject == subject && f.Front == front && f.Back == back)
            .ToListAsync();

        var deletedCount = 0;
        foreach (var card in flashcardsToDelete)
        {
            deletedCount += await _database.DeleteAsync(card);
        }

        return deletedCount;
    }

    /// <summary>
    /// Deletes all cards one by one and then inserts the full default set, so user-added cards are
    /// lost.
    /// </summary>
    public async Task ResetAllDefaultDecksAsync()
    {
        await InitializeAsync();
        
        // Get all current flashcards
        var existingFlashcards = await _database.Table<Flashcard>().ToListAsync();
        
        // Delete all existing flashcards
        foreach (var flashcard in existingFlashcards)
        {
            await _database.DeleteAsync(flashcard);
        }
        
        // Insert fresh default flashcards
        var defaultFlashcards = DefaultFlashcardData.GetDefaultFlashcards();
        await _database.InsertAllAsync(defaultFlashcards);
    }

    public async Task<int> GetFlashcardCountBySubjectAsync(string subject)
    {
        await InitializeAsync();
        var cards = await _database.Table<Flashcard>()
            .Where(f => f.Subject == subject)
            .CountAsync();
        return cards;
    }

    public async Task ResetDefaultDeckForSubjectAsync(int subjectIndex)
    {
        await InitializeAsync();
        
        // Map subject index to subject name
        string subject = subjectIndex switch
        {
            0 => "Math Skills",
            1 => "Reading Comprehension", 
            2 => "Mechanical Comprehension",
            3 => "Aviation and Nautical Information",
            _ => throw new ArgumentException($"Invalid subject index: {subjectIndex}")
        };
        
        // Get default flashcards for this subject
        var defaultFlashcards = DefaultFlashcardData.GetDefaultFlashcards()
            .Where(f => f.Subject == subject)
            .ToList();
        
        // If the default data has no cards for this subject, the existing cards are left untouched
        // rather than emptied.
        if (defaultFlashcards.Any())
        {
            // Delete existing cards for this subject
            var existingCards = await GetFlashcardsBySubjectAsync(subject);
            foreach (var card in existingCards)
            {
                await _database.DeleteAsync(card);
            }
            
            // Insert fresh default cards for this subject
            await _database.InsertAllAsync(defaultFlashcards);
        }
    }

    #region Data Reset

    /// <summary>
    /// Clears every user table except those listed in TablesKeptOnAccountChange.
    /// </summary>
    internal async Task ClearProgressTablesAsync()
    {
        // Lists user tables only. The underscore is escaped because it is a LIKE wildcard, so the
        // pattern excludes just names that begin with "sqlite_".
        var tables = await _database.QueryScalarsAsync<string>(
            "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\'");

        // Runs every delete in one transaction, so all the cleared tables commit together or none
        // do.
        await _database.RunInTransactionAsync(connection =>
        {
            foreach (var tableName in tables.Where(name => !TablesKeptOnAccountChange.Contains(name)))
            {
                // Doubles any embedded double quote so the name stays a valid quoted SQLite
                // identifier.
                var quotedName = tableName.Replace("\"", "\"\"");
                connection.Execute($"DELETE FROM \"{quotedName}\"");
            }
        });
    }

    // Deletes the active SQLite database file and reopens a connection to a new one.
    public async Task DeleteDatabaseFileForDebugAsync()
    {
        try
        {
            // Close connection to release the file lock
            if (_database != null)
            {
                // Closing releases the file handle so that File.Delete can remove the file.
                await _database.CloseAsync();
            }
            _database = null;

            // Reset so the next flashcard call recreates the table and reseeds the new file.
            _isInitialized = false;
            var dbPath = _dbPath;

            // Delete the database file
            if (File.Exists(dbPath))
            {
                File.Delete(dbPath);
            }

            // Recreate database connection
            _database = new SQLiteAsyncConnection(dbPath, true);

            System.Diagnostics.Debug.WriteLine("Database file deleted and recreated");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error deleting database file: {ex.Message}");
            throw;
        }
    }

    #endregion
}
