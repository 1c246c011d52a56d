/*
 * SQLite row for one news comment, keyed by Id and linked to its user and news item by ids.
 */
using SQLite;

namespace One.Shared
{
    [Table("NewsComment")]
    public class NewsCommentTable
    {
        [PrimaryKey]
        public string Id { get; set; }
        public string CommentValue { get; set; }
        public string UserId { get; set; }
        public string NewsId { get; set; }
    }
}
