/*
 * Connection settings for an SMTP server: host, port, login, password, and whether to use SSL.
 */
namespace Galravia.Communication.Models.Emails.SMTP
{
    public class SMTPDetails
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool IsSsl { get; set; }
    }
}
