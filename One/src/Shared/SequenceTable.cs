/*
 * SQLite table storing one long id per table name, the name being the primary key.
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
