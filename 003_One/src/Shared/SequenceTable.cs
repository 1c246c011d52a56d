/*
 * Stores one long id per table name, the primary key.
 */
using SQLite;

namespace One.Shared
{
   [Table("Sequence")]
    public class SequenceTable
    {
        [PrimaryKey]
        public string tablename { get; set; }

        public long id { get; set; }
    }
}
