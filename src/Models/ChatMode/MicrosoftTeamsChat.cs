/*
 * Data shapes for the Teams chat channel: APIDetails holds the credentials and endpoint that the
 * channel is built from, RequestParameters holds the sender, recipient and body of one message,
 * and ResponseMessage holds a single answer string.
 */
namespace Galravia.Communication.Models.ChatMode
{
    public class MicrosoftTeamsChat
    {
        public class APIDetails
        {
            public string apiKey { get; set; }
            public string secretKey { get; set; }
            public string tenantID { get; set; }
            public string Password { get; set; }
            public string domain { get; set; }
            public string api { get; set; }
        }

        public class RequestParameters
        {
            public string From { get; set; }
            public string ToRecipient { get; set; }
            public string Body { get; set; }
        }

        public class ResponseMessage
        {
            public string Response { get; set; }
        }
    }
}
