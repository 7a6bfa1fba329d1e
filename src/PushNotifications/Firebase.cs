/*
 * Sends Firebase Cloud Messaging pushes. The constructor decodes the base64 tenant value into a
 * JSON service account, puts its project_id into the endpoint URL and keeps the JSON for token
 * requests. SendV2 gets a bearer token through GenerateAccessToken, then posts the whole request
 * object as JSON and returns the raw response body.
 */
using Google.Apis.Auth.OAuth2;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Graph;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using static Galravia.Communication.Models.PushNotifications.Firebase;
using File = System.IO.File;

namespace Galravia.Communication.PushNotifications
{
    public class Firebase
    {
        private Uri _baseURL;
        private string _key = string.Empty;
        private string _jsonstring = string.Empty;
        private string _TenantID = "";
        public Firebase(APIDetails aPIDetails)
        {
            _key = aPIDetails.apiKey;
            _TenantID = aPIDetails.TenantID;
            // The tenant value must be base64 of UTF-8 JSON; bad base64 throws here and bad JSON
            // throws in JObject.Parse, so the object is never built.
            var base64EncodedBytes = System.Convert.FromBase64String(_TenantID);
            _jsonstring = System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
            var jsonObj = JObject.Parse(_jsonstring);
            string ID = (string)jsonObj["project_id"];
            // Every "[project_id]" in the configured api is replaced, so
            // ".../projects/[project_id]/messages:send" with project_id "p1" becomes
            // ".../projects/p1/messages:send".
            _baseURL = new Uri(aPIDetails.api.Replace("[project_id]",ID));
        }
        public async Task<string> GenerateAccessToken()
        {
            try
            {
                // The bitwise OR adds TLS 1.2 and 1.3 to the process-wide protocol set and keeps
                // the protocols already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                // The stored JSON is parsed again and a new token is requested on every call;
                // .Result blocks until the token arrives.
                string accessToken = GoogleCredential.FromJson(_jsonstring).CreateScoped("https://www.googleapis.com/auth/firebase.messaging").UnderlyingCredential
                    .GetAccessTokenForRequestAsync().Result;
                return accessToken;
            }
            catch
            {
                throw;
            }
        }
        public string SendV2(RequestParametersV2 requestParameters)
        {
            try
            {
                string responseMessage = string.Empty;
                // Only the message token is checked; if it is null, empty or whitespace, the
                // method returns "Invalid recipient." without fetching a token or calling the API.
                if (!string.IsNullOrWhiteSpace(requestParameters.message.token))
                {
                    var accessToken = GenerateAccessToken().Result;
                    try
                    {
                        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                        var client = new RestClient();
                        client.BaseUrl = _baseURL;
                        var request = new RestRequest();
                        request.AddHeader("Content-Type", "application/json");
                        request.AddHeader("Authorization", "Bearer " + accessToken);
                        request.AddJsonBody(requestParameters);
                        request.Method = Method.POST;
                        // The response content is returned whatever the HTTP status, so an error
                        // body from the service reaches the caller as an ordinary string.
                        responseMessage = client.Execute(request).Content;

                    }
                    catch
                    {

                        throw;
                    }
                }
                else
                    responseMessage = "Invalid recipient.";
                return responseMessage;
            }
            catch
            {
                throw;
            }
        }
    }
}
