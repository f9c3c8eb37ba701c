/*
 * Sends an Email over SMTP with fixed credentials and sender. Each send builds its own client and
 * message and disposes both when done, blocking in Send or awaited in SendAsync.
 */
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using ERP.Domain.Components;

namespace ERP.Domain.Helpers
{
    public class ServiceMailService
    {
        private readonly string _host;
        private readonly int _port;
        private readonly string _user;
        private readonly string _password;
        private readonly string _from;

        public ServiceMailService(string host, int port, string user, string password, string from)
        {
            _host = host;
            _port = port;
            _user = user;
            _password = password;
            _from = from;
        }

        public void Send(Email email)
        {
            using var client = _createClient();
            // Disposing the message also disposes the attachments taken from the Email, so those
            // cannot be sent again.
            using var message = _createMessage(email);
            client.Send(message);
        }

        public async Task SendAsync(Email email)
        {
            using var client = _createClient();
            using var message = _createMessage(email);
            await client.SendMailAsync(message);
        }

        private SmtpClient _createClient() => new(_host, _port) { Credentials = new NetworkCredential(_user, _password) };

        private MailMessage _createMessage(Email email)
        {
            var message = new MailMessage { From = new MailAddress(_from), Subject = email.Subject, Body = email.Body };
            // Each recipient string is parsed as an address, and an invalid one throws before
            // anything is sent.
            email.Recipients.ForEach(message.To.Add);
            email.Attachments.ForEach(message.Attachments.Add);
            return message;
        }
    }
}
