/*
 * Holds only the API key that the SendGrid channel is built from.
 */
namespace Galravia.Communication.Models.Emails.SendGrid
{
    public class APIDetails
    {
        public string APIKey { get; set; }
    }
}
