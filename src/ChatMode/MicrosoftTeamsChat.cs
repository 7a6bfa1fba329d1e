/*
 * Sends a one-to-one Microsoft Teams chat message through Microsoft Graph on behalf of a sending
 * user. The APIDetails constructor stores the app id, secret, tenant, user password, domain and
 * base API URL. Send signs in to Graph as the sender with that password, creates a one-on-one chat
 * whose two members are the sender and the recipient, then posts the HTML body into it and reports
 * the outcome as a ResponseMessage. GetAuthorizationToken separately gets an app-only token
 * through the client-credential flow. The configuration-only constructor leaves the credentials
 * empty and _baseURL null, so Send needs the APIDetails constructor.
 */
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Azure.Core;
using Azure.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Identity.Client;
using Galravia.Communication.Models.ChatMode;
using static Galravia.Communication.Models.ChatMode.MicrosoftTeamsChat;

namespace Galravia.Communication.ChatMode
{
    public class MicrosoftTeamsChat : IDisposable
    {
        /// <summary>
        /// _apiKey is the client id in both the app-only flow and the user password flow.
        /// </summary>
        private string _apiKey = string.Empty, _secretKey = string.Empty, _tenantID = string.Empty, _domain = string.Empty, _Password = string.Empty;
        private Uri _baseURL;
        private IConfiguration configuration;

        public MicrosoftTeamsChat(IConfiguration iconfiguration)
        {
            configuration = iconfiguration;
        }
        public MicrosoftTeamsChat(APIDetails aPIDetails, IConfiguration iconfiguration)
        {
            configuration = iconfiguration;
            _apiKey = aPIDetails.apiKey; _secretKey = aPIDetails.secretKey; _tenantID = aPIDetails.tenantID; _Password = aPIDetails.Password; _domain = aPIDetails.domain;
            _baseURL = new Uri(aPIDetails.api);
        }

        /// <summary>
        /// Builds a confidential client from the app id, secret and tenant, then asks for a token
        /// for the Graph ".default" scope, which covers the application permissions already granted
        /// to the app. Any failure is rethrown unchanged.
        /// </summary>
        private async Task<string> GetAuthorizationToken()
        {
            string accesstoken = "";
            try
            {
                IConfidentialClientApplication confidentialClient = ConfidentialClientApplicationBuilder.Create(_apiKey)
                   .WithClientSecret(_secretKey)
                   .WithClientId(_apiKey)
                   .WithTenantId(_tenantID)
                   .Build();

                var scopes = new[] { "https://graph.microsoft.com/.default" };
                var authResult = await confidentialClient.AcquireTokenForClient(scopes).ExecuteAsync();
                accesstoken = authResult.AccessToken;
            }
            catch (Exception)
            {
                throw;
            }

            return accesstoken;
        }

        public async Task<ResponseMessage> Send(RequestParameters requestParameters)
        {
            ResponseMessage responseStatus = new ResponseMessage();
            try
            {
                // A null, empty or whitespace recipient returns "Invalid recipients" before any
                // network call is made.
                if (!string.IsNullOrWhiteSpace(requestParameters.ToRecipient))
                {

                    // This setting applies to the whole process, so later connections that use
                    // ServicePointManager also use TLS 1.2.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                    UsernamePasswordCredential credential;
                    // The arguments are username (the From address), password, tenant and client
                    // id, so the chat is created as the From user.
                    credential = new UsernamePasswordCredential(requestParameters.From, _Password, _tenantID, _apiKey);
                    var graphClient = new GraphServiceClient(credential);
                    await GetAuthorizationToken();

                    // Both members are owners and are bound by the user ids or addresses in From
                    // and ToRecipient.
                    var newChat = new Chat
                    {
                        ChatType = Microsoft.Graph.Models.ChatType.OneOnOne,
                        Members = new List<ConversationMember>
                          {
                                new ConversationMember
                                  {
                                      OdataType = "#microsoft.graph.aadUserConversationMember",
                                      Roles = new List<String>()
                                          {
                                              "owner"
                                          },
                                      AdditionalData = new Dictionary<string, object>()
                                      {
                                          {"user@odata.bind" , _baseURL.AbsoluteUri + "users('" + requestParameters.From + "')"}
                                      }
                                  },
                                  new ConversationMember
                                  {
                                      OdataType = "#microsoft.graph.aadUserConversationMember",
                                      Roles = new List<String>()
                                          {
                                              "owner"
                                          },
                                      AdditionalData = new Dictionary<string, object>()
                                      {
                                          {"user@odata.bind" , _baseURL.AbsoluteUri + "users('" + requestParameters.ToRecipient + "')"}
                                      }
                                  },
                          }
                    };

                    var chat = await graphClient.Chats.PostAsync(newChat);

                    // If PostAsync returns null, this line throws a NullReferenceException, which
                    // the catch block rethrows.
                    string chatID = chat.Id;
                    var chatMessage = new ChatMessage
                    {
                        Body = new ItemBody
                        {
                            Content = requestParameters.Body,
                            ContentType = BodyType.Html
                        },
                    };
                    // The send counts as a success only when Graph returns a message with a
                    // non-empty Id. A null response also leads to the failure text.
                    if (!string.IsNullOrEmpty((await graphClient.Chats[chatID].Messages.PostAsync(chatMessage))?.Id))
                    {
                        responseStatus = new ResponseMessage() { Response = "success" };
                    }
                    else
                    {
                        responseStatus = new ResponseMessage() { Response = "Message sending failed, no response received." };
                    }
                    return responseStatus;
                }
                else
                {
                    return new ResponseMessage() { Response = "Invalid recipients" };
                }
            }
            catch
            {
                // Exceptions reach the caller unchanged. Only an invalid recipient and a missing
                // message id come back as ResponseMessage text.
                throw;
            }
        }

        public void Dispose()
        { }
    }
}
