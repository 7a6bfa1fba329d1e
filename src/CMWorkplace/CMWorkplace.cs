/*
 * Sends one queued message through a remote HTTP messaging API and returns the API's reply text.
 * The constructor keeps the API address and basic-auth credentials, and reads the Mailgun settings
 * that only the failure path uses. Send builds a single POST from the queue item: the domain and
 * template go into the URL, and the recipients, sender, subject, body and date go in as headers
 * and request values. Linked files are downloaded and attached. If any step throws, an HTML notice
 * holding the exception and the original body goes to the support addresses through Mailgun, and
 * the serialized exception is returned.
 */
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using System;
using Galravia.Communication.BusinessLogicLayer;
using Galravia.Communication.Models;
using Galravia.Communication.Models.CMWorkplace;
using Galravia.Communication.Models.Queue;

namespace Galravia.Communication.CMWorkplace
{

    public class CMWorkplace
    {
        private Uri _baseURL;
        /// <summary>
        /// These Mailgun values are used only to send the support notice when Send fails.
        /// </summary>
        private string mailgunAPI;
        private string mailgunDomain;
        private string mailgunKey;
        private string fromEmail;

        private string _appID = string.Empty;
        private string _secretKey = string.Empty;
        private IConfiguration configuration;
        /// <summary>
        /// new Uri throws if aPIDetails.api is null or not an absolute URI, so an invalid address
        /// fails construction rather than the first send. A configuration key that is missing
        /// leaves its field null without an error here.
        /// </summary>
        public CMWorkplace(APIDetails aPIDetails, IConfiguration iconfiguration)
        {
            _baseURL = new Uri(aPIDetails.api);
            _appID = aPIDetails.appID;
            _secretKey = aPIDetails.SecrectKey;
            configuration = iconfiguration;
            this.mailgunAPI = iconfiguration["MailgunAPI"];
            this.mailgunDomain = iconfiguration["MailgunDomain"];
            this.mailgunKey = iconfiguration["MailgunKey"];
            this.fromEmail = iconfiguration["FromEmail"];
        }

        public string Send(QueueItem queueItem)
        {
            string output = string.Empty;
            try
            {
                // A new client is built on every call, so no connection state carries over between
                // sends.
                var cMClient = new RestClient();
                cMClient.BaseUrl = _baseURL;

                cMClient.Authenticator = new HttpBasicAuthenticator(_appID, _secretKey);

                var request = new RestRequest();
                request.AddParameter("domainID", queueItem.Ref_Domain_ID, ParameterType.UrlSegment);
                request.AddParameter("templateIdentifier", queueItem.TemplateIdentifier, ParameterType.UrlSegment);
                // The two URL-segment values fill the placeholders, so domain 7 and template T1
                // give CMWorkplace/SendMessage/7/T1.
                request.Resource = "CMWorkplace/SendMessage/{domainID}/{templateIdentifier}";
                // In this format ".000" is literal text, so milliseconds are always written as
                // zeros. UtcNow is read again for the body value below, so the two values differ
                // only if a second boundary falls between the reads.
                request.AddHeader("I_DATE", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.000"));
                // Each recipient list is sent only when it is not blank, and then both as a header
                // and as a request value. The comma-separated string is passed through unchanged.
                if (!string.IsNullOrWhiteSpace(queueItem.To))
                {
                    request.AddHeader("RECIPIENT_TO", queueItem.To);
                    request.AddParameter("RECIPIENT_TO", queueItem.To);
                }
                if (!string.IsNullOrWhiteSpace(queueItem.CC))
                {
                    request.AddHeader("RECIPIENT_CC", queueItem.CC);
                    request.AddParameter("RECIPIENT_CC", queueItem.CC);
                }
                if (!string.IsNullOrWhiteSpace(queueItem.BCC))
                {
                    request.AddHeader("RECIPIENT_BCC", queueItem.BCC);
                    request.AddParameter("RECIPIENT_BCC", queueItem.BCC);
                }
                request.AddHeader("I_SENDER", queueItem.From);
                request.AddHeader("I_SUBJECT", queueItem.Subject);
                request.AddHeader("I_CONTENT_TYPE", "CT_text_html");
                request.AddParameter("I_SUBJECT", queueItem.Subject);
                request.AddParameter("I_CONTENT", queueItem.Body);
                request.AddParameter("I_DATE", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.000"));
                request.AddParameter("I_SENDER", queueItem.From);



                if (!string.IsNullOrWhiteSpace(queueItem.Attachment))
                {
                    // Split does not trim, so "a.pdf, b.pdf" yields the second link with a leading
                    // space.
                    var attachments = queueItem.Attachment.Split(',');
                    foreach (var attachment in attachments)
                    {
                        try
                        {
                            string fileLocation = string.Empty;
                            using (var commonFunctions = new CommonFunctions(configuration))
                            {
                                fileLocation = commonFunctions.DownloadFile(attachment);
                            }
                            if (!string.IsNullOrWhiteSpace(fileLocation))
                            {
                                var provider = new FileExtensionContentTypeProvider();
                                string contentType;
                                // The type comes from the file extension, so a file ending in .pdf
                                // is sent as application/pdf. An unknown extension falls back to
                                // the generic binary type.
                                if (!provider.TryGetContentType(fileLocation, out contentType))
                                {
                                    contentType = "application/octet-stream";
                                }
                                // Each file is added as a multipart part named "attachment", and a
                                // link that can't be downloaded is skipped.
                                request.AddFile("attachment", fileLocation, contentType);
                            }
                        }
                        catch { throw; }
                    }
                }

                request.Method = Method.POST;


                // An HTTP error status does not throw here, so only exceptions, such as an attachment
                // that can't be added, reach the support notice.
                var response = cMClient.Execute(request);
                // Whatever body the API returns, including an error page, becomes the result.
                output = response.Content;
            }
            catch (Exception ex)
            {
                // The notice puts the serialized exception ahead of the original message body so
                // support can see both the cause and the content that was not delivered.
                string emailContent = "<div style='background: white;margin: 0;'><table width='600' cellspacing='0' cellpadding='0' Align='center' style='color: black;font-family:Arial;box-sizing: border-box;border: 0;outline: none;line-height: normal;width: 600px;margin: 0 auto;background:#f5f5f5;max-width: 100%;'>Dear Support, <br> Below communication is not deliver to user. Following is the reason for the same: <br> " + JsonConvert.SerializeObject(ex) + "</p><br/>" + queueItem.Body + "</div><br>";

                var client = new RestClient();
                // If MailgunAPI is not configured, new Uri throws inside this catch, and that
                // exception leaves Send.
                client.BaseUrl = new Uri(this.mailgunAPI);
                client.Authenticator = new HttpBasicAuthenticator("api", this.mailgunKey);
                RestRequest request = new RestRequest();
                request.AddParameter("domain", mailgunDomain, ParameterType.UrlSegment);
                request.Resource = "{domain}/messages";
                request.AddParameter("from", fromEmail );
                // Each support field is passed as one value, so a comma-separated list reaches
                // Mailgun as a single string.
                request.AddParameter("to", queueItem.SupportEmailID);
                request.AddParameter("cc", queueItem.SupportManager);
                request.AddParameter("bcc", queueItem.ResponsibleDeveloper);
                request.AddParameter("subject", "Communication Management | CM Workplace | Exception occurred");
                request.AddParameter("html", emailContent);
                request.Method = Method.POST;
                client.Execute(request);

                // The caller gets either the API's reply text or this exception JSON, both as
                // plain strings.
                output = JsonConvert.SerializeObject(ex);
            }
            return output;
        }
    }

}
