/*
 * Checks that a Teams chat send with a whitespace-only recipient returns "Invalid recipients".
 */
using Galravia.Communication.ChatMode;
using Microsoft.Extensions.Configuration;
using Xunit;
using static Galravia.Communication.Models.ChatMode.MicrosoftTeamsChat;

namespace Galravia.Communication.Tests
{
    public class MicrosoftTeamsChatTests
    {
        [Fact]
        public async Task BlankRecipientIsRefusedWithoutSigningIn()
        {
            // The api points at port 1 on loopback, where nothing answers, so a sign-in or Graph
            // call would fail instead of returning this response.
            var details = new APIDetails { apiKey = "app", secretKey = "secret", tenantID = "tenant", Password = "pw", domain = "example.org", api = "http://127.0.0.1:1/v1.0/" };
            using var chat = new MicrosoftTeamsChat(details, new ConfigurationBuilder().Build());

            var response = await chat.Send(new RequestParameters { From = "sender@example.org", ToRecipient = " ", Body = "<p>hi</p>" });

            Assert.Equal("Invalid recipients", response.Response);
        }
    }
}
