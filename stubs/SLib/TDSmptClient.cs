// Stand-in for SLib.TDSmptClient (the company's mail helper, not served by any registry):
// sends through System.Net.Mail to the host set by the caller.
using System.Net;
using System.Net.Mail;
using System.Text;

namespace SLib
{
    public static class TDSmptClient
    {
        public static string SMTPHost { get; set; }
        public static int SMTPPort { get; set; }
        public static string Login { get; set; }
        public static string Password { get; set; }
        public static bool EnableSSL { get; set; }

        public static void SendMail(string from, string fromName, string[] to, string cc, string subject, string body,
            bool isBodyHtml, Encoding encoding, string[] attachmentFiles, bool sendAsync, bool throwOnError, string[] replyTo)
        {
            try
            {
                using (var message = new MailMessage { From = new MailAddress(from, fromName), Subject = subject, Body = body, IsBodyHtml = isBodyHtml, BodyEncoding = encoding, SubjectEncoding = encoding })
                using (var client = new SmtpClient(SMTPHost, SMTPPort) { EnableSsl = EnableSSL })
                {
                    foreach (var address in to)
                        message.To.Add(address);
                    if (!string.IsNullOrWhiteSpace(cc))
                        message.CC.Add(cc);
                    foreach (var address in replyTo ?? new string[0])
                        message.ReplyToList.Add(address);
                    foreach (var file in attachmentFiles ?? new string[0])
                        message.Attachments.Add(new Attachment(file));
                    if (!string.IsNullOrEmpty(Password))
                        client.Credentials = new NetworkCredential(Login, Password);
                    client.Send(message);
                }
            }
            catch
            {
                if (throwOnError)
                    throw;
            }
        }
    }
}
