/*
 * Delivers a queued email over SMTP, with a two-stage fallback that tells support when delivery
 * fails. Send builds a MailMessage from the queue item: comma-separated recipients, an HTML
 * alternate view, downloaded attachments and inline images linked by content ID. It then sends the
 * message with the configured host, port, SSL flag and credentials. If that send throws, the
 * linked event is marked failed and the same message object is rebuilt with the error text and
 * support recipients, then sent again over SMTP. Any other exception, including one from that
 * resend, marks the event failed and posts a notice through the Mailgun HTTP API. The outcome is
 * kept in the thread-static _response and returned.
 */
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.Mime;
using System.Security.AccessControl;
using Galravia.Communication.BusinessLogicLayer;
using Galravia.Communication.BusinessLogicLayer.Events;
using Galravia.Communication.Emails;
using Galravia.Communication.Models;
using Galravia.Communication.Models.Emails.SMTP;
using Galravia.Communication.Models.Queue;
using Attachment = System.Net.Mail.Attachment;

namespace Galravia.Communication.Emails
{
    /// <summary>
    /// The Mailgun settings are read by the configuration-only constructor, which the other
    /// constructor chains to, so both kinds of instance can send the HTTP notice.
    /// </summary>
    public class SMTP
    {
        /// <summary>
        /// The server details that the second constructor gives this instance.
        /// </summary>
        public SMTPDetails? _sMTPDetails;
        private IConfiguration configuration;
        private string mailgunAPI;

        private string mailgunDomain;

        private string mailgunKey;
        private string fromEmail;

        /// <summary>
        /// This constructor sets no server details, so Send needs the constructor that takes them.
        /// </summary>
        public SMTP(IConfiguration iconfiguration)
        {
            configuration = iconfiguration;
            this.mailgunAPI = iconfiguration["MailgunAPI"];
            this.mailgunDomain = iconfiguration["MailgunDomain"];
            this.mailgunKey = iconfiguration["MailgunKey"];
            this.fromEmail = iconfiguration["FromEmail"];
        }

        /// <summary>
        /// Chaining to the other constructor makes the Mailgun fields load before the server
        /// details are stored.
        /// </summary>
        public SMTP(SMTPDetails sMTPDetails, IConfiguration iconfiguration) : this(iconfiguration)
        {
            _sMTPDetails = sMTPDetails;
        }

        public string Send(QueueItem queueItem)
        {
            try
            {
                string fileLocation = "";
                // eventID is filled only when Extras parses as a Guid, and both failure paths
                // reuse it.
                Guid eventID = Guid.Empty;
                try
                {
                    using MailMessage mail = new MailMessage();

                    // A blank From falls back to the server's UserName. If the server details are
                    // null, this line throws, and the outer catch sends the Mailgun notice.
                    mail.From = new MailAddress(string.IsNullOrWhiteSpace(queueItem.From) ? _sMTPDetails.UserName : queueItem.From);
                    if (!string.IsNullOrWhiteSpace(queueItem.To))
                    {
                        foreach (var x in queueItem.To.Split(','))
                        {
                            if (!string.IsNullOrWhiteSpace(x))
                            {
                                mail.To.Add(new MailAddress(x));
                            }
                        }
                    }
                    mail.Subject = queueItem.Subject;
                    // The body is carried only by this HTML alternate view. Inline images are
                    // attached to it further down, so their content IDs must match the cid
                    // references in the HTML.
                    AlternateView htmlView = AlternateView.CreateAlternateViewFromString(queueItem.Body, null, MediaTypeNames.Text.Html);
                    if (!string.IsNullOrWhiteSpace(queueItem.CC))
                    {
                        foreach (var x in queueItem.CC.Split(','))
                        {
                            if (!string.IsNullOrWhiteSpace(x))
                            {
                                mail.CC.Add(new MailAddress(x));
                            }
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(queueItem.BCC))
                    {
                        foreach (var x in queueItem.BCC.Split(','))
                        {
                            if (!string.IsNullOrWhiteSpace(x))
                            {
                                mail.Bcc.Add(x);
                            }
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(queueItem.Attachment))
                    {
                        foreach (var attachment in queueItem.Attachment.Split(','))
                        {
                            using (var commonFunctions = new CommonFunctions(configuration))
                            {
                                // fileLocation is reused across loops and holds the last download.
                                fileLocation = commonFunctions.DownloadFile(attachment);
                            }
                            if (!string.IsNullOrWhiteSpace(fileLocation))
                            {
                                mail.Attachments.Add(new Attachment(fileLocation));
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(queueItem.InlineImages))
                    {
                        // InlineImages is parsed as a JSON list of objects with a Link and a
                        // ContentID. Each downloaded file becomes a resource of the HTML view.
                        foreach (Models.Emails.InlineImage inlineImage in JsonConvert.DeserializeObject<List<Models.Emails.InlineImage>>(queueItem.InlineImages))
                        {
                            using (var commonFunctions = new CommonFunctions(configuration))
                            {
                                fileLocation = commonFunctions.DownloadFile(inlineImage.Link);
                            }
                            if (!string.IsNullOrWhiteSpace(fileLocation))
                            {
                                try
                                {
                                    string fileExtension = Path.GetExtension(fileLocation);

                                    LinkedResource image = new LinkedResource(fileLocation);
                                    // Only .jpg, .jpeg, .png, .gif and .tiff, in any case, set an
                                    // explicit image type. A .tif or .bmp file keeps the type
                                    // LinkedResource gives by default.
                                    if (fileExtension.Equals(".JPG", StringComparison.OrdinalIgnoreCase) || fileExtension.Equals(".JPEG", StringComparison.OrdinalIgnoreCase))
                                    {
                                        image.ContentType = new System.Net.Mime.ContentType("image/jpeg");
                                    }
                                    else if (fileExtension.Equals(".PNG", StringComparison.OrdinalIgnoreCase))
                                    {
                                        image.ContentType = new System.Net.Mime.ContentType("image/png");
                                    }
                                    else if (fileExtension.Equals(".GIF", StringComparison.OrdinalIgnoreCase))
                                    {
                                        image.ContentType = new System.Net.Mime.ContentType("image/gif");
                                    }
                                    else if (fileExtension.Equals(".TIFF", StringComparison.OrdinalIgnoreCase))
                                    {
                                        image.ContentType = new System.Net.Mime.ContentType("image/tiff");
                                    }

                                    image.ContentId = inlineImage.ContentID;
                                    htmlView.LinkedResources.Add(image);
                                }
                                catch { throw; }
                            }
                        }

                    }

                    mail.AlternateViews.Add(htmlView);


                    mail.IsBodyHtml = true;

                    using (var smtpClient = new SmtpClient(_sMTPDetails.Host, _sMTPDetails.Port))
                    {
                        smtpClient.EnableSsl = _sMTPDetails.IsSsl;
                        // Explicit credentials are used only when both the user name and the
                        // password are non-empty. Otherwise the client falls back to the default
                        // credentials of the running process.
                        if (!string.IsNullOrEmpty(_sMTPDetails.UserName) && !string.IsNullOrEmpty(_sMTPDetails.Password))
                        {
                            smtpClient.UseDefaultCredentials = false;
                            smtpClient.Credentials = new NetworkCredential(_sMTPDetails.UserName, _sMTPDetails.Password);
                        }
                        else
                        {
                            smtpClient.UseDefaultCredentials = true;
                        }

                        try
                        {
                            smtpClient.Send(mail);
                            // Serializing a string yields it wrapped in quotes, so the caller
                            // receives "E-mail sent successfully" quotes included.
                            _response = JsonConvert.SerializeObject("E-mail sent successfully");
                        }
                        catch (System.Exception sendException)
                        {
                            // The empty catch keeps a failure in the fail-flag update from
                            // stopping the support resend.
                            using (var eventProcessing_BL = new EventProcessing_BL(configuration, ""))
                            {
                                try
                                {
                                    if (Guid.TryParse(queueItem.Extras, out eventID))
                                    {
                                        eventProcessing_BL.UpdateFailFlag(eventID, sendException.Message);
                                    }
                                }
                                catch { }
                            }

                            // The new view puts the serialized send exception ahead of the
                            // original body.
                            htmlView = AlternateView.CreateAlternateViewFromString("<div style='background: white;margin: 0;'><table width='600' cellspacing='0' cellpadding='0' Align='center' style='color: black;font-family:Arial;box-sizing: border-box;border: 0;outline: none;line-height: normal;width: 600px;margin: 0 auto;background:#f5f5f5;max-width: 100%;'>Dear Support, <br> Below Email is not deliver to user. Following is the reason for the same: <br> " + JsonConvert.SerializeObject(sendException) + "</p></div><br>" + queueItem.Body, null, MediaTypeNames.Text.Html);


                            // The old views are disposed before clearing, which releases the
                            // inline images they hold. Those images are then downloaded again for
                            // the new view.
                            foreach (var view in mail.AlternateViews) view.Dispose();
                            mail.AlternateViews.Clear();

                            // The attachments are downloaded again for the support copy, in place
                            // of the first ones.
                            foreach (var file in mail.Attachments) file.Dispose();
                            mail.Attachments.Clear();
                            if (!string.IsNullOrWhiteSpace(queueItem.Attachment))
                            {
                                foreach (var attachment in queueItem.Attachment.Split(','))
                                {
                                    using (var commonFunctions = new CommonFunctions(configuration))
                                    {
                                        fileLocation = commonFunctions.DownloadFile(attachment);
                                    }
                                    if (!string.IsNullOrWhiteSpace(fileLocation))
                                    {
                                        mail.Attachments.Add(new Attachment(fileLocation));
                                    }
                                }
                            }

                            // This repeats the inline-image handling above, because the disposed
                            // view took its linked resources with it.
                            if (!string.IsNullOrEmpty(queueItem.InlineImages))
                            {
                                foreach (Models.Emails.InlineImage inlineImage in JsonConvert.DeserializeObject<List<Models.Emails.InlineImage>>(queueItem.InlineImages))
                                {
                                    using (var commonFunctions = new CommonFunctions(configuration))
                                    {
                                        fileLocation = commonFunctions.DownloadFile(inlineImage.Link);
                                    }
                                    if (!string.IsNullOrWhiteSpace(fileLocation))
                                    {
                                        try
                                        {
                                            string fileExtension = Path.GetExtension(fileLocation);

                                            LinkedResource image = new LinkedResource(fileLocation);
                                            if (fileExtension.Equals(".JPG", StringComparison.OrdinalIgnoreCase) || fileExtension.Equals(".JPEG", StringComparison.OrdinalIgnoreCase))
                                            {
                                                image.ContentType = new System.Net.Mime.ContentType("image/jpeg");
                                            }
                                            else if (fileExtension.Equals(".PNG", StringComparison.OrdinalIgnoreCase))
                                            {
                                                image.ContentType = new System.Net.Mime.ContentType("image/png");
                                            }
                                            else if (fileExtension.Equals(".GIF", StringComparison.OrdinalIgnoreCase))
                                            {
                                                image.ContentType = new System.Net.Mime.ContentType("image/gif");
                                            }
                                            else if (fileExtension.Equals(".TIFF", StringComparison.OrdinalIgnoreCase))
                                            {
                                                image.ContentType = new System.Net.Mime.ContentType("image/tiff");
                                            }

                                            image.ContentId = inlineImage.ContentID;
                                            htmlView.LinkedResources.Add(image);
                                        }
                                        catch { throw; }
                                    }
                                }
                            }

                            mail.AlternateViews.Add(htmlView);
                            // All three recipient lists are replaced by the support lists, so the
                            // original recipients never get the error copy. If all three support
                            // fields are blank, the message has no recipients, and SmtpClient.Send
                            // throws, which leads to the Mailgun notice.
                            mail.To.Clear();
                            if (!string.IsNullOrWhiteSpace(queueItem.SupportEmailID))
                            {
                                foreach (var x in queueItem.SupportEmailID.Split(','))
                                {
                                    if (!string.IsNullOrWhiteSpace(x))
                                    {
                                        mail.To.Add(new MailAddress(x));
                                    }
                                }
                            }
                            mail.CC.Clear();
                            if (!string.IsNullOrWhiteSpace(queueItem.SupportManager))
                            {
                                foreach (var x in queueItem.SupportManager.Split(','))
                                {
                                    if (!string.IsNullOrWhiteSpace(x))
                                    {
                                        mail.CC.Add(new MailAddress(x));
                                    }
                                }
                            }
                            mail.Bcc.Clear();
                            if (!string.IsNullOrWhiteSpace(queueItem.ResponsibleDeveloper))
                            {
                                foreach (var x in queueItem.ResponsibleDeveloper.Split(','))
                                {
                                    if (!string.IsNullOrWhiteSpace(x))
                                    {
                                        mail.Bcc.Add(new MailAddress(x));
                                    }
                                }
                            }
                            // For example, domain Sales and subject Invoice give "Communication
                            // Management | Sales | SMTP | Invoice".
                            mail.Subject = "Communication Management | " + queueItem.DomainName + " | SMTP | " + queueItem.Subject;
                            smtpClient.Send(mail);
                            // The result reports the error even though the support copy was sent,
                            // so the caller can tell a resend apart from a delivery.
                            _response = JsonConvert.SerializeObject("SMTP Error");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _response = JsonConvert.SerializeObject(ex);

                    using (var eventProcessing_BL = new EventProcessing_BL(configuration, ""))
                    {
                        try
                        {
                            if (Guid.TryParse(queueItem.Extras, out eventID))
                            {
                                // The fail flag here stores the whole exception JSON, whereas the
                                // send-failure path above stores only the exception message.
                                eventProcessing_BL.UpdateFailFlag(eventID, _response);
                            }
                        }
                        catch { }
                    }
                    string emailContent = "<div style='background: white;margin: 0;'><table width='600' cellspacing='0' cellpadding='0' Align='center' style='color: black;font-family:Arial;box-sizing: border-box;border: 0;outline: none;line-height: normal;width: 600px;margin: 0 auto;background:#f5f5f5;max-width: 100%;'>Dear Support, <br> Below Communication is not deliver to user. Following is the reason for the same: <br> " + ex.Message + " <br><br> " + JsonConvert.SerializeObject(ex) + "</p></div><br>";

                    var client = new RestClient();
                    client.BaseUrl = new Uri(this.mailgunAPI);
                    client.Authenticator = new HttpBasicAuthenticator("api", this.mailgunKey);
                    RestRequest request = new RestRequest();
                    request.AddParameter("domain", mailgunDomain, ParameterType.UrlSegment);
                    request.Resource = "{domain}/messages";
                    request.AddParameter("from", fromEmail);
                    if (!string.IsNullOrWhiteSpace(queueItem.SupportEmailID))
                    {
                        // Unlike the SMTP path, each comma-separated address becomes its own
                        // repeated parameter, and blank pieces are not filtered out.
                        foreach (var x in queueItem.SupportEmailID.Split(',')) request.AddParameter("to", x);
                    }
                    if (!string.IsNullOrWhiteSpace(queueItem.SupportManager))
                    {
                        foreach (var x in queueItem.SupportManager.Split(',')) request.AddParameter("cc", x);
                    }
                    if (!string.IsNullOrWhiteSpace(queueItem.ResponsibleDeveloper))
                    {
                        foreach (var x in queueItem.ResponsibleDeveloper.Split(',')) request.AddParameter("bcc", x);
                    }
                    request.AddParameter("subject", "Communication Management | " + queueItem.DomainName + "| SMTP Error");
                    request.AddParameter("html", emailContent);
                    request.Method = Method.POST;
                    // The Mailgun reply is not checked. A failure that throws here, such as a
                    // missing MailgunAPI setting, is caught by the catch below.
                    client.Execute(request);
                }
                return _response;
            }
            catch (Exception fallbackException)
            {
                // This last catch turns any exception from the notice path into a plain "SMTP : "
                // message, so Send itself does not throw.
                return _response = "SMTP : " + fallbackException.Message;
            }
        }

        /// <summary>
        /// The result of the last Send on this thread; sends on other threads keep their own.
        /// </summary>
        [ThreadStatic]
        public static string _response = string.Empty;
    }
}
