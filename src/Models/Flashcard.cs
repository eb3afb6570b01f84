/*
 * SQLite row for one flashcard: the database assigns Id on insert, and Front, Back and Subject are
 * required non-null columns.
 */
using SQLite;

namespace QuadeLia.Models
{
    public class Flashcard
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        [NotNull]
        public string Front { get; set; }
        [NotNull]
        public string Back { get; set; }
        [NotNull]
        public string Subject { get; set; } // e.g., "Math"
    }
}
