/*
 * Data shapes for the Pepipost channel. APIDetails holds the key and endpoint. RequestParameters
 * is the mail, with one Personalization per recipient and a From for the sender. Attachment is one
 * file given by name and content, and Request is a name and value pair.
 */
namespace Galravia.Communication.Models.Emails.Pepipost
{
    public class APIDetails
    {
        public string apiKey { get; set; }
        public string api { get; set; }
    }

    public class Request
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    public class Attachment
    {
        public string fileName { get; set; }
        /// <summary>
        /// The file's bytes in base64; the test's server decodes this field to count them.
        /// </summary>
        public string fileContent { get; set; }
    }

    /// <summary>
    /// The mail as the sendEmail call takes it, serialized whole as the request's body.
    /// </summary>
    public class RequestParameters
    {
        public Personalization[] personalizations { get; set; }
        public From from { get; set; }
        public string subject { get; set; }
        public string content { get; set; }
        public Attachment[] attachments { get; set; }
    }

    public class Personalization
    {
        public string recipient { get; set; }
    }

    public class From
    {
        public string fromEmail { get; set; }
    }
}
