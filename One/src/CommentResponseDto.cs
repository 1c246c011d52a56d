namespace One.Dto
{
    /// <summary>
    /// Reply to a posted news comment, carrying the id the server gave it.
    /// </summary>
    public class CommentResponseDto
    {
        public string commentId { get; set; }
    }
}
