/*
 * Sends one HTML email through Microsoft Graph as the mailbox named in the request's From value,
 * signing in as an application with a tenant, client id and client secret. Send first creates the
 * message in that mailbox, keeps the returned message id, uploads each local attachment file to it
 * in slices through an upload session, and only then posts the send action. The message id ties
 * these steps together, so the create call has to come first and the send call last.
 * CreateRequestFiles separately turns an array of attachment paths into key/value entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using Microsoft.Graph;
using Azure.Identity;
using Microsoft.Graph.Models;
using System.IO;
using Microsoft.Extensions.Configuration;
using Galravia.Communication.Models.Emails.Azure;
using Request = Galravia.Communication.Models.Emails.Azure.Request;
namespace Galravia.Communication.Emails
{
    public class AzureMail
    {  
        /// <summary>
        /// Used as the client (application) id when the credential is built in Send.
        /// </summary>
        private string _apiKey = string.Empty;
        private string _secretKey = string.Empty;
        private string _tenantID = string.Empty;
        private string _domain = string.Empty;
        private Uri _baseURL;
        private IConfiguration configuration;
        /// <summary>
        /// This constructor leaves the tenant, client id and secret empty, so Send can only sign in
        /// on an instance built with the APIDetails constructor.
        /// </summary>
        public AzureMail(IConfiguration iconfiguration)
        {
            configuration = iconfiguration;
        }
        public AzureMail(APIDetails aPIDetails,IConfiguration iconfiguration)
        {
            configuration = iconfiguration;
            _apiKey = aPIDetails.apiKey;
            _secretKey = aPIDetails.secretKey;
            _tenantID = aPIDetails.tenantID;
            _domain = aPIDetails.domain;
            _baseURL = new Uri(aPIDetails.api);
        }
        public async Task<ResponseMessage> Send(RequestParameters requestParameters, List<Request> requestFiles)
        {
            try
            {
                // This sets the protocol for the whole process, not just this client, and it is
                // set again on every call.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                #region Using Azure Client
                // A new credential and Graph client are built for each send, so tokens are not
                // reused between calls.
                var clientSecretCredential = new ClientSecretCredential(_tenantID, _apiKey, _secretKey);
                var graphClient = new GraphServiceClient(clientSecretCredential);
                // Build the email message
                var message = new Microsoft.Graph.Models.Message
                {
                    Subject = requestParameters.Subject,
                    ToRecipients = requestParameters.ToRecipient.Split(',').Select(email_id => new Recipient
                    {
                        EmailAddress = new EmailAddress
                        {
                            Address = email_id
                        }
                    }).ToList(),
                    CcRecipients = requestParameters.CcRecipients?.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(email_id => new Recipient
                    {
                        EmailAddress = new EmailAddress
                        {
                            Address = email_id
                        }
                    }).ToList(),
                    BccRecipients = requestParameters.BccRecipients?.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(email_id => new Recipient
                    {
                        EmailAddress = new EmailAddress
                        {
                            Address = email_id
                        }
                    }).ToList(),
                    Body = new ItemBody
                    {
                        ContentType = BodyType.Html,
                        Content = requestParameters.Body
                    }
                };
                var msgResult = await graphClient
                    .Users[requestParameters.From]
                    .Messages
                    .PostAsync(message);              
                if (requestParameters.attachment != null)
                {
                    foreach (string file in requestParameters.attachment)
                    {
                        // The attachment value is a path on the local disk. The whole file is read
                        // into memory both to report its size to the upload session and to feed
                        // the upload stream.
                        var fileBytes = System.IO.File.ReadAllBytes(file);
                        FileInfo fi = new FileInfo(file);
                        var attachmentItem = new Microsoft.Graph.Users.Item.Messages.Item.Attachments.CreateUploadSession.CreateUploadSessionPostRequestBody
                        {
                            AttachmentItem = new AttachmentItem
                            {
                                AttachmentType = Microsoft.Graph.Models.AttachmentType.File,
                                Name = fi.Name,
                                Size = fileBytes.Length,
                            },
                        };
                        // Opens an upload session for this one attachment on the created message.
                        // Each file gets its own session.
                        var uploadSession = await graphClient
                            .Users[requestParameters.From]
                            .Messages[msgResult.Id]
                            .Attachments
                            .CreateUploadSession
                            .PostAsync(attachmentItem);
                        // The file is sent in pieces of 327,680 bytes. A 1,000,000-byte file goes
                        // in four pieces: three full ones (983,040 bytes) and a last one of 16,960
                        // bytes.
                        int maxSliceSize = 320 * 1024; // 320 KB
                        using (var stream = new MemoryStream(fileBytes))
                        {
                            stream.Position = 0; // Ensure stream position is reset           
                            var fileUploadTask = new LargeFileUploadTask<Microsoft.Graph.Models.FileAttachment>(
                                uploadSession,
                                stream,
                                maxSliceSize);
                            // Only returns after every slice is uploaded, so the send below sees
                            // all attachments.
                            await fileUploadTask.UploadAsync();
                        }
                    }
                    // Send the email
                    await graphClient
                    .Users[requestParameters.From]
                    .Messages[msgResult.Id]
                    .Send
                    .PostAsync();
                }
                else
                {
                    // With no attachments, the draft is sent right after it is created.
                    await graphClient.Users[requestParameters.From].Messages[msgResult.Id].Send.PostAsync();
                }
               // Success here only means no call threw. Any Graph or file error leaves Send as an
               // exception.
               return new ResponseMessage{Response = "success"};
                #endregion
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// A null or empty array gives an empty list. Otherwise each path becomes one entry with
        /// the key "attachment", in input order.
        /// </summary>
        public List<Request> CreateRequestFiles(string[] attachments)
        {
            try
            {
                List<Request> files = new List<Request>();
                if (attachments != null && attachments.Length > 0)
                {
                    foreach (string attach in attachments)
                    {
                        files.Add(new Request { key = "attachment", value = attach });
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
