/*
 * A settings bag for one report mail, sent by Send over SMTP. Send turns the ";"-separated Address
 * into recipients and joins the two subject parts. It sends the body as HTML and adds an
 * attachment only when there is attachment text. Both the message and the SmtpClient are disposed
 * when Send returns.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace zenmerio.rdr.domain.dtos
{
    /// <summary>
    /// One HTML mail, optionally with a text attachment, sent over SMTP.
    /// </summary>
    public class Mail
    {
        public MailAddress From { get; set; }
        /// <summary>Recipients separated by ";".</summary>
        public string Address { get; set; }
        public string SubjectPrefix { get; set; }
        public string SubjectRoot { get; set; }
        public string Body { get; set; }
        public string Attachment { get; set; }
        public string AttachmentName { get; set; }
        public string AttachementFormat { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool SslEnabled { get; set; }

        public void Send()
        {
            using (var message = new MailMessage())
            {
                message.From = From;
                // Empty pieces, for example from a trailing ";", are removed by the split. Pieces
                // of whitespace only are then skipped and the rest trimmed, so "a@x; b@x;" yields
                // two recipients.
                foreach (var address in Address.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!string.IsNullOrWhiteSpace(address))
                        message.To.Add(address.Trim());
                }
                // A null part adds nothing to the subject, so a missing prefix leaves just the
                // root.
                message.Subject = SubjectPrefix + SubjectRoot;
                message.Body = Body;
                message.IsBodyHtml = true;

                if (!string.IsNullOrEmpty(Attachment))
                {
                    // The attachment text is encoded as UTF-8, with AttachementFormat as its media
                    // type and AttachmentName as its file name.
                    message.Attachments.Add(System.Net.Mail.Attachment.CreateAttachmentFromString(Attachment, AttachmentName, Encoding.UTF8, AttachementFormat));
                }

                using (var client = new SmtpClient(Server, Port))
                {
                    client.EnableSsl = SslEnabled;
                    // Credentials are set only when a username is given; otherwise the client
                    // sends without them.
                    if (!string.IsNullOrEmpty(Username))
                    {
                        client.Credentials = new NetworkCredential(Username, Password);
                    }
                    client.Send(message);
                }
            }
        }
    }
}
