/*
 * Data shapes for Firebase push messages. APIDetails holds the key, the encoded service-account
 * key and the endpoint template. RequestParametersV2 wraps one Message, which names the target
 * token and a Notification with a title and body.
 */
namespace Galravia.Communication.Models.PushNotifications
{
    public class Firebase
    {
        public class APIDetails
        {
            public string apiKey { get; set; }
            /// <summary>The service-account key's JSON, base64-encoded.</summary>
            public string TenantID { get; set; }
            /// <summary>The send endpoint, with "[project_id]" where the key's project goes.</summary>
            public string api { get; set; }
        }

        public class RequestParametersV2
        {
            public Message message { get; set; }
        }

        public class Message
        {
            public string token { get; set; }
            public Notification notification { get; set; }
        }

        public class Notification
        {
            public string title { get; set; }
            public string body { get; set; }
        }
    }
}
