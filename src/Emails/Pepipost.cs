/*
 * Sends one email through a JSON HTTP API authenticated with an API key in a header.
 * CreateRequestFiles turns an array of links into the key/value list that Send expects, with every
 * entry keyed "attachment". Send downloads each listed file, base64-encodes the ones keyed
 * "attachment" into the caller's RequestParameters, serializes that object as the request body and
 * returns the reply text. Any exception, including a failed download or file read, is rethrown to
 * the caller.
 */
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Galravia.Communication.BusinessLogicLayer;
using Galravia.Communication.Models.Emails.Pepipost;

namespace Galravia.Communication.Emails
{
    public class Pepipost
    {
        private string apiKey;
        private Uri _baseURL;
        private IConfiguration configuration;

        public Pepipost(Models.Emails.Pepipost.APIDetails aPIDetails, IConfiguration iconfiguration)
        {
            apiKey = aPIDetails.apiKey;
            _baseURL = new Uri(aPIDetails.api);
            configuration = iconfiguration;
        }

        /// <summary>
        /// Send overwrites requestParameters.attachments on the caller's object, so any attachments
        /// set before the call are replaced.
        /// </summary>
        public object Send(RequestParameters requestParameters, List<Request> requestFiles)
        {
            try
            {
                var pepipostClient = new RestClient();
                pepipostClient.BaseUrl = this._baseURL;
                var request = new RestRequest();
                request.AddHeader("api_key", this.apiKey);
                request.AddHeader("Content-Type", "application/json");
                request.Resource = "sendEmail";
                // The array is sized to every entry of requestFiles, but only entries keyed
                // "attachment" that download are filled; it is cut to those after the loop.
                requestParameters.attachments = new Attachment[requestFiles.Count];
                string fileLocation = string.Empty;
                int i = 0;
                // Every entry is downloaded, even ones whose key is not "attachment", but only
                // those keyed "attachment" are kept.
                foreach (var file in requestFiles)
                {
                    try
                    {
                        // A link that can't be downloaded is left out; a file that can't be read
                        // fails the send.
                        using (var commonFunctions = new CommonFunctions(configuration))
                        {
                            fileLocation = commonFunctions.DownloadFile(file.value);
                        }
                        if (!string.IsNullOrWhiteSpace(fileLocation) && String.Equals(file.key, "attachment", StringComparison.OrdinalIgnoreCase))
                        {
                            string fileName = Path.GetFileName(fileLocation);
                            // The whole file is read into memory and base64-encoded, so the body
                            // grows by about a third of each file's size.
                            string fileContent = Convert.ToBase64String(System.IO.File.ReadAllBytes(fileLocation));


                            requestParameters.attachments[i] = new Attachment()
                            {
                                fileName = fileName,
                                fileContent = fileContent
                            };

                            i = i + 1;
                        }
                    }
                    catch { throw; }
                }
                // For example, with three entries where the second download returns blank, the
                // array has length 3, slots 0 and 1 are filled, i ends at 2, and Take(2) drops the
                // empty third slot.
                requestParameters.attachments = requestParameters.attachments.Take(i).ToArray();
                try
                {
                    // The parameter name serves as the body's content type, and the whole
                    // RequestParameters object, attachments included, becomes the JSON body.
                    request.AddParameter("application/json", JsonConvert.SerializeObject(requestParameters), ParameterType.RequestBody);
                    request.Method = Method.POST;
                    var response = pepipostClient.Execute(request);
                    // The reply text is returned as an object whatever the HTTP status.
                    return response.Content;
                }
                catch
                {
                    throw;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// A null or empty array yields an empty list, so Send posts no attachments. Duplicate
        /// links are kept as separate entries.
        /// </summary>
        public List<Request> CreateRequestFiles(string[] attachments)
        {

            try
            {
                var requestFiles = new List<Request>();
                if (attachments != null && attachments.Length > 0)
                {
                    foreach (var attach in attachments)
                    {
                        Request rfile = new Request();
                        rfile.key = "attachment";
                        rfile.value = attach;
                        requestFiles.Add(rfile);
                    }
                }
                return requestFiles;
            }
            catch
            {
                throw;
            }
        }
    }
}
