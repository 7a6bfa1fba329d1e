/*
 * Data shapes for Kapture push messages: APIDetails holds the endpoint and two keys, and
 * RequestParameters holds an employee code and the message text.
 */
namespace Galravia.Communication.Models.PushNotifications
{
    public class Kapture
    {
        public class APIDetails
        {
            public string api { get; set; }
            public string apiKey { get; set; }
            public string secretKey { get; set; }
        }

        public class RequestParameters
        {
            public string employee_code { get; set; }
            public string message { get; set; }
        }
    }
}
