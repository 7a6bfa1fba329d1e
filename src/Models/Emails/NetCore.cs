namespace Galravia.Communication.Models.Emails.NetCore
{
    public class APIDetails
    {
        public string apiKey { get; set; }
        public string api { get; set; }
    }

    public class RequestParameters
    {
        /// <summary>Comma-separated addresses, as are cc and bcc.</summary>
        public string to { get; set; }
        public string cc { get; set; }
        public string bcc { get; set; }
        public string from_email { get; set; }
        public string subject { get; set; }
        public string html_content { get; set; }
        /// <summary>A link to the one file to attach.</summary>
        public string attachments { get; set; }
    }

    public class Request
    {
    }

    public class SendResponse
    {
        public string message { get; set; }
    }
}
