using System.Collections.Generic;

namespace One.Dto
{
    /// <summary>
    /// Body of the invite request: the server expects the addresses under "mails".
    /// </summary>
    public class MailsDto
    {
        public List<string> mails { get; set; }
    }
}
