/*
 * Pairs a long key with a guid; without a Table attribute sqlite-net names the table after the
 * class.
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
