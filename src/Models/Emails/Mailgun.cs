/*
 * Data shapes for the Mailgun channel. APIDetails holds the key, domain and endpoint, plus a flag
 * for calendar invites. RequestParameters holds one message's fields, and Request holds one name
 * and value pair with an optional content ID. SendResponse matches the id and message that a
 * Mailgun send answers with.
 */
using System.Collections.Generic;

namespace Galravia.Communication.Models.Emails.Mailgun
{
    public class APIDetails
    {
        public string apiKey { get; set; }
        public string domain { get; set; }
        public string api { get; set; }
        public bool IsCalendarInviteasEmailAttachment { get; set; }
    }

    /// <summary>
    /// The fields of a Mailgun message; a double underscore stands for a dash and a single one
    /// for a colon in the field's name (o_tracking__clicks is o:tracking-clicks).
    /// </summary>
    public class RequestParameters
    {
        public string from { get; set; }
        public string[] to { get; set; }
        public string[] cc { get; set; }
        public string[] bcc { get; set; }
        public string subject { get; set; }
        public string html { get; set; }
        public string text { get; set; }
        /// <summary>
        /// By the naming rule above, this is amp-html.
        /// </summary>
        public string amp__html { get; set; }
        public string template { get; set; }
        /// <summary>
        /// By the naming rule above, this is t:version.
        /// </summary>
        public string t_version { get; set; }
        public string t_text { get; set; }
        public string[] o_tag { get; set; }
        public string o_dkim { get; set; }
        public string o_deliverytime { get; set; }
        public string o_testmode { get; set; }
        public string o_tracking { get; set; }
        public string o_tracking__clicks { get; set; }
        public string o_tracking__opens { get; set; }
        public string o_require__tls { get; set; }
        public string o_skip__verification { get; set; }
        /// <summary>
        /// By the naming rule, this is h:X-My-Header.
        /// </summary>
        public string[] h_X__My__Header { get; set; }
        /// <summary>
        /// By the naming rule, this is v:my-var.
        /// </summary>
        public string[] v_my__var { get; set; }
        /// <summary>
        /// By the naming rule, this is recipient-variables.
        /// </summary>
        public string[] recipient__variables { get; set; }
        /// <summary>Links to the files to attach.</summary>
        public string[] attachment { get; set; }
        /// <summary>
        /// Each entry pairs an image link with its content ID.
        /// </summary>
        public List<InlineImage> inline { get; set; }
    }

    public class Request
    {
        public string key { get; set; }
        public string value { get; set; }
        public string contentID { get; set; }
    }

    public class SendResponse
    {
        public string id { get; set; }
        public string message { get; set; }
    }
}
