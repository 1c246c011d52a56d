/*
 * SQLite row for one news item, keyed by a string Id. Every column is text except IsLiked,
 * including the dates and the Likes and CommentCount values, so numeric or date use needs parsing.
 */
using SQLite;

namespace One.Shared
{
    [Table("News")]
    public class NewsTable
    {
        [PrimaryKey]
        public string Id { get; set; }
        public string Image { get; set; }
        public string Link { get; set; }
        public string Title { get; set; }
        public string PubDate { get; set; }
        public string Content { get; set; }
        public string Teaser { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedAt { get; set; } 
        public string Category { get; set; }
        public string OrganisationId { get; set; }
        public string Likes { get; set; }
        public bool IsLiked { get; set; }
        public string CommentCount { get; set; }


    }

}
