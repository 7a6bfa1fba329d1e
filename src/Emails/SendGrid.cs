/*
 * Sends one queued email through the SendGrid client library and returns the library's response
 * serialized as JSON. Send maps the queue item's recipients, sender, subject and HTML body onto a
 * SendGridMessage. It tags the message with custom arguments built from the item's tags plus its
 * domain, event and template. Inline images and ordinary attachments are downloaded,
 * base64-encoded and added in one list. Every exception is rethrown, so unlike the other senders
 * this one sends no support notice.
 */
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using SendGrid;
using SendGrid.Helpers.Mail;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ConstrainedExecution;
using Galravia.Communication.BusinessLogicLayer;
using Galravia.Communication.Emails;
using Galravia.Communication.Models;
using Galravia.Communication.Models.Emails.SendGrid;

namespace Galravia.Communication.Emails
{
    public class SendGrid
    {
        private IConfiguration configuration;
        private string _apiKey = string.Empty;

        public SendGrid(APIDetails aPIDetails, IConfiguration iconfiguration)
        {
            _apiKey = aPIDetails.APIKey;
            configuration = iconfiguration;
        }

        public string Send(Models.Queue.QueueItem queue)
        {
            string output = string.Empty;
            try
            {
                // SecurityProtocol is a process-wide static, so setting TLS 1.2 here also applies
                // to later connections made elsewhere in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var client = new SendGridClient(this._apiKey);
                var message = new SendGridMessage();
                // To is not checked first: a null To throws here, and the split pieces are used as
                // they are, without trimming or dropping blanks.
                message.AddTos(queue.To.Split(',').Select(to => new EmailAddress(to)).ToList());
                if (!string.IsNullOrEmpty(queue.CC))
                {
                    message.AddCcs(queue.CC.Split(',').Select(cc => new EmailAddress(cc)).ToList());
                }

                if (!string.IsNullOrEmpty(queue.BCC))
                {
                    message.AddBccs(queue.BCC.Split(',').Select(bcc => new EmailAddress(bcc)).ToList());
                }

                var sendGridCustomArguments = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(queue.Tags))
                {
                    // A repeated tag is kept once; a tag equal to one of the fixed Domain, Event or
                    // Template keys makes the Add calls below throw.
                    sendGridCustomArguments = queue.Tags.Split(',').Distinct().ToDictionary(x => x, x => "true");
                }
                sendGridCustomArguments.Add("Domain:" + queue.DomainName, "true");
                sendGridCustomArguments.Add("Event:" + queue.EventIdentifier, "true");
                sendGridCustomArguments.Add("Template:" + queue.TemplateIdentifier, "true");
                message.AddCustomArgs(sendGridCustomArguments);


                message.SetFrom(queue.From);
                message.SetSubject(queue.Subject);
                message.AddContent(MimeType.Html, queue.Body);


                var sendGridAttachments = new List<global::SendGrid.Helpers.Mail.Attachment>();

                if (!string.IsNullOrEmpty(queue.InlineImages))
                {
                    // InlineImages is parsed as JSON. Each downloaded image is sent inline under
                    // its own ContentID, so the HTML body can reference it by cid.
                    foreach (Models.Emails.InlineImage inlineImage in JsonConvert.DeserializeObject<List<Models.Emails.InlineImage>>(queue.InlineImages))
                    {
                        string fileLocation = string.Empty;
                        using (var commonFunctions = new CommonFunctions(configuration))
                        {
                            fileLocation = commonFunctions.DownloadFile(inlineImage.Link);
                        }
                        if (!string.IsNullOrWhiteSpace(fileLocation))
                        {
                            try
                            {
                                string fileName = Path.GetFileName(fileLocation);
                                var provider = new FileExtensionContentTypeProvider();

                                string contentType;
                                // The MIME type is looked up from the extension. An extension the
                                // provider does not know is sent as generic binary.
                                if (!provider.TryGetContentType(fileLocation, out contentType))
                                {
                                    contentType = "application/octet-stream";
                                }
                                sendGridAttachments.Add(
                                    new global::SendGrid.Helpers.Mail.Attachment
                                    {
                                        // Each file is read whole and base64-encoded into memory
                                        // before the send.
                                        Content = Convert.ToBase64String(System.IO.File.ReadAllBytes(fileLocation)),
                                        Type = contentType,
                                        Filename = fileName,
                                        Disposition = "inline",
                                        ContentId = inlineImage.ContentID
                                    });

                            }
                            catch { throw; }
                        }
                    }

                }

                if (!string.IsNullOrEmpty(queue.Attachment) && queue.Attachment != null && queue.Attachment.Length > 0)
                {
                    var attachs = queue.Attachment.Split(',');
                    foreach (var attachment in attachs)
                    {
                        string fileLocation = string.Empty;
                        using (var commonFunctions = new CommonFunctions(configuration))
                        {
                            fileLocation = commonFunctions.DownloadFile(attachment);
                        }
                        if (!string.IsNullOrWhiteSpace(fileLocation))
                        {
                            try
                            {
                                string fileName = Path.GetFileName(fileLocation);
                                var provider = new FileExtensionContentTypeProvider();

                                string contentType;
                                if (!provider.TryGetContentType(fileLocation, out contentType))
                                {
                                    contentType = "application/octet-stream";
                                }
                                sendGridAttachments.Add(
                                    new global::SendGrid.Helpers.Mail.Attachment
                                    {
                                        // The content ID of an ordinary attachment is its file
                                        // name, so two links with the same file name get the same
                                        // ID.
                                        Content = Convert.ToBase64String(System.IO.File.ReadAllBytes(fileLocation)),
                                        Type = contentType,
                                        Filename = fileName,
                                        Disposition = "attachment",
                                        ContentId = fileName
                                    });

                            }
                            catch { throw; }
                        }
                    }
                }

                // The attachment list is added only when something was collected, so a message
                // without files carries no empty attachment list.
                if (sendGridAttachments.Count > 0)
                {
                    message.AddAttachments(sendGridAttachments);
                }
                // Result blocks until the send finishes. A failure surfaces wrapped in an
                // AggregateException, and the serialized Response, status code included, is what
                // the caller gets.
                output = JsonConvert.SerializeObject(client.SendEmailAsync(message).Result);
            }
            catch
            {
                throw;
            }
            return output;

        }

    }
}
