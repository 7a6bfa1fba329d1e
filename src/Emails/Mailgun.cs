/*
 * Sends mail through the Mailgun HTTP API with RestSharp, using either a form post of fields and
 * files or, when any attachment looks like a calendar file, a complete MIME message built with
 * MimeKit. CreateRequestParameters and CreateRequestFiles turn the request model into key/value
 * lists. Send then downloads every file entry to a local path through CommonFunctions and adds it
 * to the request. Inline images are renamed to their content id, and the html field is rewritten
 * to match. In MIME mode, BuildMimeContent combines the form fields, the calendar text and the
 * already added files into one message posted as a file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RestSharp;
using RestSharp.Authenticators;
using System.Net;
using Galravia.Communication.Models.Emails;
using Galravia.Communication.Models.Emails.Mailgun;
using Newtonsoft.Json;
using System.Net.Http;
using System.IO;
using System.Net.Http.Headers;
using MimeKit;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.StaticFiles;
using Galravia.Communication.BusinessLogicLayer;
namespace Galravia.Communication.Emails
{
    public class Mailgun
    {
        private string _apiKey = string.Empty;
        private string _domain=string.Empty;
        private Uri _baseURL ;
        /// <summary>
        /// Decides in BuildMimeContent whether calendar text is sent as an attached invite.ics file
        /// or as a calendar part beside the text and html bodies.
        /// </summary>
        private bool _IsCalendarInviteasEmailAttachment;
        private IConfiguration configuration;
        /// <summary>
        /// This constructor sets neither the base URL nor the key, so Send needs an instance built
        /// from APIDetails.
        /// </summary>
        public Mailgun(IConfiguration iconfiguration)
        {
            configuration = iconfiguration;
        }
        /// <summary>
        /// The key, domain, base URL and calendar mode all come from APIDetails. An unparsable api
        /// string fails here in the Uri constructor.
        /// </summary>
        public Mailgun(APIDetails aPIDetails,IConfiguration iconfiguration)
        {
            configuration = iconfiguration;
            _apiKey = aPIDetails.apiKey;
            _domain = aPIDetails.domain;
            _IsCalendarInviteasEmailAttachment = aPIDetails.IsCalendarInviteasEmailAttachment;
            _baseURL = new Uri(aPIDetails.api);
        }
        public SendResponse Send(List<Request> requestParameters, List<Request> requestFiles)
        {
            try
            {
                // This pass only picks the endpoint. A value such as "Invite.ICS" counts because
                // the check is lowercased and looks for ".ics" anywhere in the value.
                bool IsICSattachment = false;
                string icsContent = string.Empty;
                foreach (var x in requestFiles)
                {
                    if (String.Equals(x.key, "attachment", StringComparison.OrdinalIgnoreCase) && x.value.ToLower().Contains(".ics"))
                    {
                        IsICSattachment = true;
                    }
                }

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                RestClient client = new RestClient();
                client.BaseUrl = _baseURL;
                // The API uses basic authentication with the fixed user "api" and the key as the
                // password.
                client.Authenticator = new HttpBasicAuthenticator("api", _apiKey);
                RestRequest request = new RestRequest();
                // Fills the {domain} placeholder in whichever resource path is chosen below.
                request.AddParameter("domain", _domain, ParameterType.UrlSegment);
                if (IsICSattachment)
                {
                    // The MIME endpoint takes the finished message as one uploaded "message" file,
                    // which is added after the file loop.
                    request.Resource = "{domain}/messages.mime";
                }
                else
                {
                    request.Resource = "{domain}/messages";
                }
                // Keys may repeat, for example one "to" entry per recipient, and each is added as
                // its own form field.
                foreach (var x in requestParameters)
                {
                    request.AddParameter(x.key, x.value);
                }
                foreach (var x in requestFiles)
                {
                    try
                    {
                        var downloadResult = string.Empty;
                        using (var service = new CommonFunctions(configuration))
                        {
                            // DownloadFile returns a local file path. When the result is empty or
                            // blank, the entry is skipped without an error.
                            downloadResult = service.DownloadFile(x.value);
                        }
                        if (!string.IsNullOrWhiteSpace(downloadResult))
                        {
                            if (String.Equals(x.key, "attachment", StringComparison.OrdinalIgnoreCase))
                            {
                                // Calendar attachments are not uploaded as files. Their text is
                                // kept for BuildMimeContent, and if several arrive, the last one
                                // read wins.
                                if (Path.GetExtension(downloadResult).ToLower() == ".ics")
                                {
                                    icsContent = File.ReadAllText(downloadResult);
                                }
                                else
                                {
                                    request.AddFile(x.key, downloadResult);
                                }
                            }
                            else
                            {
                                // Inline image: with content id "logo" and a download at
                                // "tmp/abc123.png", the file is moved to "tmp/logo.png". Every
                                // "cid:logo" in the html field then becomes "cid:logo.png", which
                                // matches the file name the upload carries.
                                string fname = Path.GetFileName(downloadResult);
                                string extension = Path.GetExtension(downloadResult);
                                string newName = x.contentID + extension;
                                string newFilePath = downloadResult.Replace(fname, newName);
                                File.Move(downloadResult, newFilePath);
                                // This needs an html field to be present, since inline images are
                                // only referenced from html.
                                request.Parameters.Find(p => p.Name == "html").Value = request.Parameters.Find(p => p.Name == "html").Value.ToString().Replace("cid:" + x.contentID, "cid:" + (newName ?? ""));
                                string mimeType = GetMimeType(Path.GetExtension(newFilePath));
                                request.AddFile(x.key, newFilePath, mimeType);
                            }
                        }

                    }
                    catch
                    {
                        throw;
                    }
                }
                // The message is built from the same form fields already added. Text falls back to
                // html when no text field was given. request.Files brings along the attachments
                // and inline images added in the loop above.
                if (IsICSattachment)
                {
                    request.AddFile("message", Encoding.UTF8.GetBytes(BuildMimeContent(
                      request.Parameters.Find(p => p.Name == "from").Value.ToString(),
                      request.Parameters.Find(p => p.Name == "subject").Value.ToString(),
                      (request.Parameters.Find(p => p.Name == "text") ?? request.Parameters.Find(p => p.Name == "html")).Value.ToString(),
                      request.Parameters.Find(p => p.Name == "html").Value.ToString(),
                      icsContent, request.Files)), "message.mime");
                }
                request.Method = Method.POST;

                // A synchronous call. Network failures show up in the response object rather than
                // as an exception.
                var responseApi = client.Execute(request);
                try
                {
                    // On success the JSON body is read as the reply. Otherwise the id holds the
                    // status code name, such as "BadRequest", and the message holds the raw body.
                    if (responseApi.IsSuccessful)
                    {
                        return JsonConvert.DeserializeObject<SendResponse>(responseApi.Content);
                    }
                    else
                    {
                        return new SendResponse { id = responseApi.StatusCode.ToString(), message = responseApi.Content };
                    }
                }
                catch(Exception ex)
                {
                    // Reached when the body cannot be parsed, for example a successful reply that
                    // is not JSON. The id is set to "404" whatever the real status was.
                    return new SendResponse { id = "404", message = ex.Message };
                }
               
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Looks only at the text after the last dot, so a bare extension works. Send passes
        /// ".png", which gives "image/png", and anything unknown gives "application/octet-stream".
        /// </summary>
        public static string GetMimeType(string filePath)
        {
            var provider = new FileExtensionContentTypeProvider();

            if (!provider.TryGetContentType(filePath, out string mimeType))
            {
                mimeType = "application/octet-stream"; // fallback
            }
            return mimeType;
        }
        /// <summary>
        /// Builds multipart/mixed. Its first part is multipart/alternative holding plain text and
        /// html, and possibly a calendar part. Calendar and file parts are added after it, and the
        /// whole message is returned as MIME text.
        /// </summary>
        private string  BuildMimeContent(string From,string Subject,string TextBody,string HtmlBody,string CalendarInvite,List<FileParameter> Files)
        {
            var textPart = new TextPart("plain") { Text = TextBody };
            var htmlPart = new TextPart("html") { Text = HtmlBody };

            var alternative = new Multipart("alternative");
            alternative.Add(textPart);
            alternative.Add(htmlPart);

            string cancel = "Training Cancelled";
            // A subject containing the phrase in any letter case, for example "Update: training
            // cancelled", marks the invite as a cancellation in both calendar modes.
            bool isCancel = Subject.IndexOf(cancel, StringComparison.OrdinalIgnoreCase) >= 0;
            var mixed = new Multipart("mixed") { alternative };
            if (!string.IsNullOrWhiteSpace(CalendarInvite))
            { // non-empty calendar invite
                // Attachment mode rewrites every METHOD line. "METHOD:REQUEST" becomes
                // "METHOD:PUBLISH", or "METHOD:CANCEL" for a cancellation, and the text is
                // attached as invite.ics.
                if (_IsCalendarInviteasEmailAttachment)
                {
                    string pattern = @"METHOD:\s*\w+";
                    string replacement = "METHOD:PUBLISH";
                    if (isCancel)
                    {
                        replacement = "METHOD:CANCEL";
                    }
                    else
                    {
                        replacement = "METHOD:PUBLISH";
                    }
                    CalendarInvite = Regex.Replace(CalendarInvite, pattern, replacement);
                    var icsAttachment = new MimePart("text", "calendar")
                    {
                        Content = new MimeContent(new MemoryStream(Encoding.UTF8.GetBytes(CalendarInvite)), ContentEncoding.Default),
                        ContentDisposition = new ContentDisposition("attachment"),
                        ContentTransferEncoding = ContentEncoding.Base64,
                        FileName = "invite.ics"
                    };
                    mixed.Add(icsAttachment);
                }
                else
                {
                    // Inline mode only rewrites METHOD lines for a cancellation. Otherwise the
                    // calendar text keeps whatever METHOD it came with.
                    string pattern = @"METHOD:\s*\w+";
                    if (isCancel)
                    {
                        string replacement = "METHOD:CANCEL";
                        CalendarInvite = Regex.Replace(CalendarInvite, pattern, replacement);
                    }
                    var calendarPart = new TextPart("calendar")
                    {
                        Text = CalendarInvite,
                        ContentTransferEncoding = ContentEncoding.Base64,
                    };
                    // The method parameter on the part's content type is set to match: CANCEL for
                    // a cancellation, REQUEST otherwise.
                    if (isCancel)
                    {
                        calendarPart.ContentType.Parameters.Add("method", "CANCEL");
                    }
                    else
                    {
                        calendarPart.ContentType.Parameters.Add("method", "REQUEST");
                    }
                    // Added as a third alternative after text and html, not as an attachment.
                    alternative.Add(calendarPart);
                }
            }
            // The other attachments and the inline images go in the message too, as the MIME
            // endpoint reads nothing else.
            foreach (var file in Files)
            {
                // Each file's writer copies its bytes into memory. The position is reset so the
                // MIME part reads from the start.
                var content = new MemoryStream();
                file.Writer(content);
                content.Position = 0;
                // The disposition comes from the form key, so "attachment" files become
                // attachments and "inline" images stay inline. ContentId is the file name, which
                // is what the rewritten cid: links in the html point to.
                mixed.Add(new MimePart(file.ContentType ?? GetMimeType(file.FileName))
                {
                    Content = new MimeContent(content),
                    ContentDisposition = new ContentDisposition(file.Name),
                    ContentId = file.FileName,
                    ContentTransferEncoding = ContentEncoding.Base64,
                    FileName = file.FileName
                });
            }
            var message = new MimeMessage()
            {
                Body = mixed,
                Subject = Subject
            };
            string displayName = "";
            if (From.Contains("<"))
            {
                string[] fromAddress = From.Split("<");
                From = fromAddress[1].Replace(">", "");
                displayName = fromAddress[0];
            }
            var mailboxAddress = new MailboxAddress(displayName, From);
            message.From.Add(mailboxAddress);
            // ToString serializes the whole message, headers and all parts, which Send then
            // encodes as UTF-8 bytes.
            return message.ToString();
        }
        /// <summary>
        /// Null or empty fields are left out. Array fields add one entry per element under the same
        /// key. Model names map to the API field names, for example amp__html to "amp-html" and
        /// t_version to "t:version".
        /// </summary>
        public  List<Request> CreateRequestParameters(Galravia.Communication.Models.Emails.Mailgun.RequestParameters  requestParameters)
        {
            try
            {
                List<Request> parameters = new List<Request>();
                if (!string.IsNullOrEmpty( requestParameters.from))
                {
                    parameters.Add(new Request { key = "from", value = requestParameters.from });
                }
                if (requestParameters.to != null && requestParameters.to.Length > 0)
                {
                    foreach(var x in requestParameters.to)
                    {
                        parameters.Add(new Request { key = "to", value = x});
                    }
                }
                if (requestParameters.cc != null && requestParameters.cc.Length > 0)
                {
                    foreach (var x in requestParameters.cc)
                    {
                        parameters.Add(new Request { key = "cc", value = x });
                    }
                }
                if (requestParameters.bcc != null && requestParameters.bcc.Length > 0)
                {
                    foreach (var x in requestParameters.bcc)
                    {
                        parameters.Add(new Request { key = "bcc", value = x });
                    }
                }
                if (!string.IsNullOrEmpty(requestParameters.subject))
                {
                    parameters.Add(new Request { key = "subject", value = requestParameters.subject });
                }
                if (!string.IsNullOrEmpty(requestParameters.html))
                {                    
                    parameters.Add(new Request { key = "html", value = requestParameters.html });                   
                }
                if (!string.IsNullOrEmpty(requestParameters.text))
                {
                    parameters.Add(new Request { key = "text", value = requestParameters.text });
                }
                if (!string.IsNullOrEmpty(requestParameters.amp__html))
                {
                    parameters.Add(new Request { key = "amp-html", value = requestParameters.amp__html });
                }
                if (!string.IsNullOrEmpty(requestParameters.template))
                {
                    parameters.Add(new Request { key = "template", value = requestParameters.template });
                }
                if (!string.IsNullOrEmpty(requestParameters.t_version))
                {
                    parameters.Add(new Request { key = "t:version", value = requestParameters.t_version });
                }
                if (!string.IsNullOrEmpty(requestParameters.t_text))
                {
                    parameters.Add(new Request { key = "t:text", value = requestParameters.t_text });
                }
                if (requestParameters.o_tag!=null && requestParameters.o_tag.Length > 0)
                {
                    foreach (var x in requestParameters.o_tag)
                    {
                        parameters.Add(new Request { key = "o:tag", value = x });
                    }
                }
               
                if (!string.IsNullOrEmpty(requestParameters.o_dkim))
                {
                    parameters.Add(new Request { key = "o:dkim", value = requestParameters.o_dkim });
                }
                if (!string.IsNullOrEmpty(requestParameters.o_deliverytime))
                {
                    parameters.Add(new Request { key = "o:deliverytime", value = requestParameters.o_deliverytime });
                }
                if (!string.IsNullOrEmpty(requestParameters.o_testmode))
                {
                    parameters.Add(new Request { key = "o:testmode", value = requestParameters.o_testmode });
                }
                if (!string.IsNullOrEmpty(requestParameters.o_tracking))
                {
                    parameters.Add(new Request { key = "o:tracking", value = requestParameters.o_tracking });
                }
                if (!string.IsNullOrEmpty(requestParameters.o_tracking__clicks))
                {
                    parameters.Add(new Request { key = "o:tracking-clicks", value = requestParameters.o_tracking__clicks });
                }
                if (!string.IsNullOrEmpty(requestParameters.o_tracking__opens))
                {
                    parameters.Add(new Request { key = "o:tracking-opens", value = requestParameters.o_tracking__opens });
                }
                if (!string.IsNullOrEmpty(requestParameters.o_require__tls))
                {
                    parameters.Add(new Request { key = "o:require-tls", value = requestParameters.o_require__tls });
                }
                if (!string.IsNullOrEmpty(requestParameters.o_skip__verification))
                {
                    parameters.Add(new Request { key = "o:skip-verification", value = requestParameters.o_skip__verification });
                }
                if (requestParameters.h_X__My__Header != null && requestParameters.h_X__My__Header.Length > 0)
                {
                    foreach (var x in requestParameters.h_X__My__Header)
                    {
                        parameters.Add(new Request { key = "h:X-My-Header", value = x });
                    }
                }
                if (requestParameters.v_my__var != null && requestParameters.v_my__var.Length > 0)
                {
                    foreach (var x in requestParameters.v_my__var)
                    {
                        parameters.Add(new Request { key = "v:my-var", value = x });
                    }
                }
                if (requestParameters.recipient__variables != null && requestParameters.recipient__variables.Length > 0)
                {
                    foreach (var x in requestParameters.recipient__variables)
                    {
                        parameters.Add(new Request { key = "recipient-variables", value = x });
                    }
                }
                return parameters;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Attachments come first, then inline images. Each inline entry carries its content id and
        /// link, which Send uses for renaming and html rewriting. Null or empty inputs add nothing.
        /// </summary>
        public List<Request> CreateRequestFiles(Galravia.Communication.Models.Emails.Mailgun.RequestParameters  requestParameters)
        {
            try
            {
                List<Request> files= new List<Request>();
                if (requestParameters.attachment != null && requestParameters.attachment.Length > 0)
                {
                    foreach (var x in requestParameters.attachment)
                    {
                        files.Add(new Request { key = "attachment", value = x });
                    }
                }       
                if(requestParameters.inline!=null && requestParameters.inline.Count> 0)
                {
                    foreach (InlineImage x in requestParameters.inline)
                    {
                        files.Add(new Request { key = "inline",contentID= x.ContentID, value = x.Link});
                    }
                }
                return files;

            }
            catch
            {
                throw;
            }
        }

    }
}
