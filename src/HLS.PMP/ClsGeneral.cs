using System.Net;
using System.Net.Mail;

namespace HLS.PMP
{
    public class ClsGeneral
    {
        /// <summary>
        /// The library's classes all take the pharmacy's connection string; mail needs none of it.
        /// </summary>
        public ClsGeneral(string connectionString)
        {
        }

        /// <summary>
        /// Sends one mail through the given SMTP server, signed in as the sender. Addresses may be
        /// lists separated by commas; an empty bcc or cc is left out. Errors are thrown.
        /// </summary>
        public void SendMail(string to, string from, string subject, string bcc, string cc, string body, bool isHtml, string password, string smtpServer, string smtpPort, string enableSsl)
        {
            using (MailMessage mail = new MailMessage())
            using (SmtpClient smtp = new SmtpClient(smtpServer, int.Parse(smtpPort)))
            {
                mail.From = new MailAddress(from);
                mail.To.Add(to);
                if (bcc.Trim() != "") mail.Bcc.Add(bcc);
                if (cc.Trim() != "") mail.CC.Add(cc);
                mail.Subject = subject;
                mail.Body = body;
                mail.IsBodyHtml = isHtml;
                smtp.EnableSsl = bool.Parse(enableSsl);
                smtp.Credentials = new NetworkCredential(from, password);
                smtp.Send(mail);
            }
        }
    }
}
