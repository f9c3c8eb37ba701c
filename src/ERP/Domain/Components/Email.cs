/*
 * A mail to send: recipients and attachments are filled in place because the lists are get-only,
 * and the three-argument constructor starts with one recipient.
 */
using System.Collections.Generic;
using System.Net.Mail;

namespace ERP.Domain.Components
{
    public class Email
    {
        public Email()
        {
        }

        public Email(string recipient, string subject, string body)
        {
            Recipients.Add(recipient);
            Subject = subject;
            Body = body;
        }

        public List<string> Recipients { get; } = new();
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<Attachment> Attachments { get; } = new();
    }
}
