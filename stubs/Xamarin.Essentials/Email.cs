// Stands in for Xamarin.Essentials.Email, EmailMessage and EmailAttachment; the app calls
// Email.ComposeAsync(new EmailMessage { Subject, Body, To, Cc, Attachments = { new
// EmailAttachment(logZipPath) } }) without awaiting it.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// The mail composer of this machine: it takes the message the app hands over and keeps it in
    /// LastMessage, where the host or a test reads it.
    /// </summary>
    public static class Email
    {
        /// <summary>
        /// The last message handed to the composer, or null.
        /// </summary>
        public static EmailMessage LastMessage { get; set; }

        /// <summary>
        /// Opens the composer with the message. Like the platform, which copies each attachment
        /// for the mail app, it fails when an attachment file does not exist.
        /// </summary>
        public static Task ComposeAsync(EmailMessage message)
        {
            if (message.Attachments != null)
            {
                foreach (var attachment in message.Attachments)
                {
                    if (!File.Exists(attachment.FullPath))
                    {
                        return Task.FromException(new FileNotFoundException("Attachment not found.", attachment.FullPath));
                    }
                }
            }
            LastMessage = message;
            // The composer shows what it was handed (as the toolkit's sendMail does).
            System.Console.WriteLine("[Mail] an: " + string.Join(", ", message.To ?? new List<string>()) + " Betreff: " + message.Subject
                + " Anhang: " + string.Join(", ", (message.Attachments ?? new List<EmailAttachment>()).ConvertAll(a => a.FullPath)));
            return Task.CompletedTask;
        }
    }

    public class EmailMessage
    {
        public string Subject { get; set; }

        public string Body { get; set; }

        public List<string> To { get; set; }

        public List<string> Cc { get; set; }

        public List<EmailAttachment> Attachments { get; set; }
    }

    public class EmailAttachment
    {
        public EmailAttachment(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }
    }
}
