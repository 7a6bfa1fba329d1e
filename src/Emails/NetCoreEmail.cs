/*
 * Sends email through a JSON HTTP mail API that authenticates with an api_key header. Send posts
 * the request model serialized as-is to a fixed endpoint and parses the reply. SendEmail builds
 * its own body instead: sender, subject, one html content block, a single personalization with to,
 * cc and bcc lists, and at most one attachment downloaded through CommonFunctions and sent as
 * base64. It posts to the configured api URL and returns the raw reply text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RestSharp;
using RestSharp.Authenticators;
using System.Net;
using Galravia.Communication.Models.Emails;
using Newtonsoft.Json;
using System.Net.Http;
using System.IO;
using System.Net.Http.Headers;
using Microsoft.Extensions.Configuration;
using Galravia.Communication.BusinessLogicLayer;
using Galravia.Communication.Models.Emails.NetCore;
using System.Text.Json;
namespace Galravia.Communication.Emails
{
    public class NetCoreEmail
    {
        private string _apiKey = string.Empty;
        private string _api=string.Empty;
        private IConfiguration configuration;
        public NetCoreEmail
            (APIDetails aPIDetails,IConfiguration iconfiguration)
        {
            _apiKey = aPIDetails.apiKey;
            _api = aPIDetails.api;
            configuration = iconfiguration;
        }
        public Models.Emails.NetCore.SendResponse  Send(RequestParameters requestParameters, List<Models.Emails.NetCore.Request> requestFiles)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // This endpoint is fixed in code. The configured _api value is used only by
                // SendEmail.
                var client = new RestClient("https://emailapi.netcorecloud.net/v5/mail/send");
                var request = new RestRequest();
                request.Method = Method.POST;
                request.AddHeader("api_key", _apiKey);
                request.AddHeader("content-type", "application/json");
                // The model is serialized under its own property names, so they must already match
                // the field names the API expects.
                var body = JsonConvert.SerializeObject(requestParameters);
                request.AddParameter("application/json", body, ParameterType.RequestBody);
                var response = client.Execute(request);
                try
                {
                    // When the reply is not valid JSON, only the parse error message comes back,
                    // with no status information.
                    return JsonConvert.DeserializeObject<SendResponse>(response.Content);
                }
                catch (Exception ex)
                {
                    return new SendResponse { message = ex.Message};
                }
            }
            catch
            {
                throw;
            }
        }
        public Models.Emails.NetCore.SendResponse SendEmail(RequestParameters requestParameters)
        {
            try
            { 
            // Without a To value, nothing is sent and the method returns a message saying the
            // address is invalid.
            if(!string.IsNullOrWhiteSpace(requestParameters.to))
                {
                    try
                    {
                        string fileName = string.Empty;
                        RestClient client = new RestClient(_api);

                        var request = new RestRequest("", Method.POST);
                        request.AddHeader("Content-Type", "application/json");
                        request.AddHeader("api_key", _apiKey);
                        List<dynamic>? attachments = new List<dynamic>();
                        // The attachments field holds one file reference, which is downloaded to a
                        // local path before reading.
                        if (!string.IsNullOrWhiteSpace(requestParameters.attachments))
                        {
                            using (var service = new CommonFunctions(configuration))
                            {
                                fileName = service.DownloadFile(requestParameters.attachments);
                            }
                            // The whole file is read into memory and base64 encoded inside the
                            // JSON body.
                            var fileContent = System.Convert.ToBase64String(System.IO.File.ReadAllBytes(fileName));
                            var attachmentName = Path.GetFileName(fileName);
                            string extension = Path.GetExtension(fileName);

                            // The dot is removed before the lookup, so "report.pdf" gives "pdf"
                            // and then "application/pdf". The match is case sensitive, so "PDF"
                            // falls back to "application/octet-stream".
                            var mimetype = GetMimeType(extension.TrimStart('.'));
                            attachments.Add(new
                            {
                                content = fileContent,
                                type = mimetype,
                                name = attachmentName,
                                disposition = "attachment"
                            });
                        }

                        // A missing sender address is sent as an empty string rather than null.
                        var body = JsonConvert.SerializeObject(new
                        {
                            from = new { email = requestParameters.from_email ?? "" },
                            subject = requestParameters.subject,
                            content = new List<dynamic>()
                            {
                                new { type = "html", value = requestParameters.html_content }
                            },
                            personalizations = new List<dynamic>()
                            {
                                new
                                {
                                    // Blank cc or bcc input becomes an empty list, so the
                                    // personalization always has all three keys.
                                    to = BuildEmailList(requestParameters.to),
                                    cc = BuildEmailList(requestParameters.cc),
                                    bcc = BuildEmailList(requestParameters.bcc)
                                }
                            },
                            attachments
                        });
                        request.AddParameter("application/json", body, ParameterType.RequestBody);
                        var response = client.Execute(request);
                       
                        // The raw response body is returned whether or not the call succeeded, and
                        // the status code is not checked.
                        return new Models.Emails.NetCore.SendResponse { message = response.Content };
                    }
                    catch (Exception ex)
                    {
                        // The wrapper keeps the original exception as the inner exception.
                        throw new Exception("Error sending email: " + ex.Message, ex);
                    }
                }
                return new Models.Emails.NetCore.SendResponse { message = "InValid Email Address" };
            }
            catch (Exception)
            {
                throw;
            }
        }
        List<dynamic> BuildEmailList(string emails)
        {
            List<dynamic> list = new List<dynamic>();
            if (string.IsNullOrWhiteSpace(emails)) return list;

            foreach (var mail in emails.Split(','))
            {
                var trimmed = mail.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                {
                    list.Add(new { email = trimmed });
                }
            }
            return list;
        }
        /// <summary>
        /// Takes an extension without its dot and maps the listed types. Anything else gets the
        /// generic binary type.
        /// </summary>
        private string GetMimeType(string extension)
        {
            return extension switch
            {
                "pdf" => "application/pdf",
                "jpg" or "jpeg" => "image/jpeg",
                "png" => "image/png",
                "html" => "text/html",
                "txt" => "text/plain",
                "doc" => "application/msword",
                "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                "ics" => "text/calendar",
                _ => "application/octet-stream"  // Default MIME type
            };
        }

    }
}
