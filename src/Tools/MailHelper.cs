/*
 * Sends plain SMTP mail and loads SMTP settings through a wrapper whose connection depends on the
 * operating system. GetSmtpConfig opens a wrapper from GetUEB, disposes it when done, and adjusts
 * host, authentication and recipient lists before returning the settings. SendMail is independent
 * of the other two and delivers one message per call on port 25 without SSL.
 */
using System.Net.Mail;
using System;
using zenmerio.rdr.ueb;
using zenmerio.rdr.ueb.dtos;
using SystemSmtpClient = System.Net.Mail.SmtpClient;
using zenmerio.rdr.domain.dtos;

namespace rdrd.Tools
{
    class MailHelper
    {
        protected static void SendMail(string server, string user, string password, string addressTo, string subject, string body, string mail_from, string attachment = "", string attachmentName = "", string attachmentFormat = "")
        {
            // No domain specified? Then local...
            if (!mail_from.Contains("@"))
            {
                mail_from += "@localhost.local";
            }

            // Send
            new zenmerio.rdr.domain.dtos.Mail()
            {
                Body = body,
                SubjectRoot = subject,
                Address = addressTo,
                Attachment = attachment,
                AttachmentName = attachmentName,
                AttachementFormat = attachmentFormat,
                From = new MailAddress(mail_from),
                SubjectPrefix = "",
                Server = server,
                Port = 25,
                Username = user,
                Password = password,
                SslEnabled = false,
            }.Send();
        }

        /// <summary>
        /// Returns null when the wrapper has no SMTP configuration; otherwise returns the same
        /// object after changing its fields in place.
        /// </summary>
        protected static UEBSmtp GetSmtpConfig()
        {
            using (UebWrapper ueb = GetUEB)
            {
                UEBSmtp config = ueb.GetSmtpConfiguration();

                if (config == null)
                    return null;

                //convert loop back        
                if (System.Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    // On Unix, mail goes through the local host without authentication, whatever
                    // host was configured.
                    config.Smtp = "localhost";
                    config.Authinfo = false;
                }
                else
                {
                    // On other platforms, when authentication is on, the stored password is
                    // replaced by a fixed string.
                    if (config.Authinfo)
                        config.Password = "<smtp-password>";
                } 

                // Normalizes all three recipient lists.
                config.Bp = FormatMailAddress(config.Bp);
                config.Failure = FormatMailAddress(config.Failure);
                config.Schedule = FormatMailAddress(config.Schedule);

                return config;
            }
        }

        private static string FormatMailAddress(string address)
        {
            // Turns space-separated addresses into a "; "-separated list, so " a@x b@y " becomes
            // "a@x; b@y". Null or empty input becomes an empty string.
            return !string.IsNullOrEmpty(address) ? address.Trim().Replace(" ", "; ") : String.Empty;
        }

        /// <summary>
        /// Each read creates a new wrapper that the caller must dispose. Non-Unix hosts connect to
        /// localhost on port 80 with fixed credentials; Unix uses the parameterless constructor.
        /// </summary>
        public static UebWrapper GetUEB
        {
            get
            {
                if (System.Environment.OSVersion.Platform != PlatformID.Unix)
                {
                    return new UebWrapper("localhost", 80, "root", "<ueb-password>");
                }
                else
                {
                    return new UebWrapper();
                }
            }
        }
    }
}
