namespace Galravia.Communication.Models.Queue
{
    /// <summary>
    /// One queued communication, as the caller hands it to a channel's Send.
    /// </summary>
    public class QueueItem
    {
        public string Ref_Domain_ID { get; set; }
        public string TemplateIdentifier { get; set; }
        public string DomainName { get; set; }
        public string EventIdentifier { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string CC { get; set; }
        public string BCC { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>Comma-separated links to the files to attach.</summary>
        public string Attachment { get; set; }
        /// <summary>A JSON list of <see cref="Emails.InlineImage"/>.</summary>
        public string InlineImages { get; set; }
        public string Tags { get; set; }
        /// <summary>The id of the event that this item was queued for.</summary>
        public string Extras { get; set; }
        public string SupportEmailID { get; set; }
        public string SupportManager { get; set; }
        public string ResponsibleDeveloper { get; set; }
    }
}
