/*
 * Posts a request object as JSON to a configured endpoint. It authenticates with a Cookie header
 * built from the API key and secret key, which are stored at construction. Send checks only
 * employee_code: if it is blank, Send returns "Invalid recipient." and makes no network call.
 * Otherwise it returns the raw response body.
 */
using Microsoft.AspNetCore.StaticFiles;
using RestSharp;
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using static Galravia.Communication.Models.PushNotifications.Kapture;

namespace Galravia.Communication.PushNotifications
{
    public class Kapture
    {
        private Uri _baseURL;
        private string _key = string.Empty;
        private string _secretkey = string.Empty;
        public Kapture(APIDetails aPIDetails)
        {
            // new Uri throws if api is null or malformed, so bad settings fail at construction
            // rather than in Send.
            _baseURL = new Uri(aPIDetails.api);
            _key = aPIDetails.apiKey;
            _secretkey = aPIDetails.secretKey;
        }
        public string Send(RequestParameters requestParameters)
        {
            try
            {
                string responseMessage = string.Empty;
                if (!string.IsNullOrWhiteSpace(requestParameters.employee_code))
                {
                    try
                    {
                        var client = new RestClient();
                        client.BaseUrl = _baseURL;
                        var request = new RestRequest();
                        request.AddHeader("Content-Type", "application/json");
                        // The header holds two JSESSIONID pairs, the key first and then the secret
                        // key.
                        request.AddHeader("Cookie", " JSESSIONID=" + _key + "; JSESSIONID=" + _secretkey);
                        request.AddJsonBody(requestParameters);
                        request.Method = Method.POST;
                        // The content is passed back unchanged for any HTTP status.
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
