/*
 * Data shapes for the Azure mail channel: APIDetails carries the credentials and endpoint, and
 * RequestParameters carries one mail whose recipient lists are single strings. Request is one key
 * and value pair; the test expects CreateRequestFiles to make one pair per path, with the key
 * "attachment".
 */
namespace Galravia.Communication.Models.Emails.Azure
{
    public class APIDetails
    {
        public string apiKey { get; set; }
        public string secretKey { get; set; }
        public string tenantID { get; set; }
        public string domain { get; set; }
        public string api { get; set; }
    }

    public class RequestParameters
    {
        public string From { get; set; }
        public string ToRecipient { get; set; }
        public string CcRecipients { get; set; }
        public string BccRecipients { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>Paths of local files to attach.</summary>
        public string[] attachment { get; set; }
    }

    public class ResponseMessage
    {
        public string Response { get; set; }
    }

    public class Request
    {
        public string key { get; set; }
        public string value { get; set; }
    }
}
