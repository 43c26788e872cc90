// Stand-in for OpenPOP 1.x's parsed mail message: the fields EmailServerSSL reads, filled from MimeKit.
using System.Collections;
using System.Linq;
using MimeKit;

namespace OpenPOP.MIMEParser
{
    public class Message
    {
        public string FromEmail;
        public string[] TO;
        public string Subject;
        /// <summary>The text of each text part, in order.</summary>
        public ArrayList MessageBody = new ArrayList();

        public Message(MimeMessage mime)
        {
            MailboxAddress from = mime.From.Mailboxes.FirstOrDefault();
            FromEmail = from == null ? "" : from.Address;
            TO = mime.To.Mailboxes.Select(m => m.Address).ToArray();
            Subject = mime.Subject ?? "";
            foreach (TextPart part in mime.BodyParts.OfType<TextPart>())
                MessageBody.Add(part.Text);
        }
    }
}
