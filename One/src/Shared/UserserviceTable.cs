/*
 * SQLite row pairing a long primary key with a guid; the table takes the class name.
 */
using SQLite;

namespace One.Shared
{
    public class UserserviceTable
    {
        [PrimaryKey]
        public long id { get; set; }
        public string guid { get; set; }
    }
}
