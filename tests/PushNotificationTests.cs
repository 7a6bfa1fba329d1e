/*
 * Tests for the Firebase and Kapture push senders against the stub, plus the recipient check of
 * the NetCore email sender. The Firebase helper writes a service-account JSON with a fresh RSA key
 * and base64-encodes it into TenantID. The sender is expected to get a token from the key's
 * token_uri and put the key's project_id into the URL. Each test reads back what the stub kept
 * under the service's name.
 */
using System.Security.Cryptography;
using System.Text;
using Galravia.Communication.Emails;
using Galravia.Communication.PushNotifications;
using Newtonsoft.Json;
using Xunit;
using FirebaseModels = Galravia.Communication.Models.PushNotifications.Firebase;
using KaptureModels = Galravia.Communication.Models.PushNotifications.Kapture;
using NetCore = Galravia.Communication.Models.Emails.NetCore;

namespace Galravia.Communication.Tests
{
    [Collection("stub")]
    public class PushNotificationTests
    {
        private readonly StubFixture stub;

        public PushNotificationTests(StubFixture stub)
        {
            this.stub = stub;
            stub.ClearOutbox();
        }

        private Firebase Firebase(string tokenUri)
        {
            // A new 2048-bit key is made on each call. The client_email matches the
            // Firebase:ClientEmail the fixture started the stub with.
            string key = JsonConvert.SerializeObject(new
            {
                type = "service_account", project_id = "test-project", private_key_id = "1", private_key = RSA.Create(2048).ExportPkcs8PrivateKeyPem(),
                client_email = "push@test-project.iam.gserviceaccount.com", client_id = "1", token_uri = tokenUri
            });
            // The "[project_id]" placeholder in the api is expected to be replaced with
            // "test-project" from the key, which the first test checks.
            return new Firebase(new FirebaseModels.APIDetails { TenantID = Convert.ToBase64String(Encoding.UTF8.GetBytes(key)), api = stub.Url + "v1/projects/[project_id]/messages:send" });
        }

        /// <summary>
        /// The device token is the only recipient in a V2 message, so the blank-recipient test
        /// passes " " here.
        /// </summary>
        private static FirebaseModels.RequestParametersV2 Push(string token) => new FirebaseModels.RequestParametersV2
        {
            message = new FirebaseModels.Message { token = token, notification = new FirebaseModels.Notification { title = "Welcome", body = "Your account is ready." } }
        };

        /// <summary>
        /// The api key and secret key match the Kapture:Key and Kapture:SecretKey values the stub
        /// was started with.
        /// </summary>
        private Kapture Kapture() => new Kapture(new KaptureModels.APIDetails { api = stub.Url + "kapture/notification", apiKey = "kapture-session", secretKey = "kapture-secret" });

        [Fact]
        public void FirebaseSignsInWithTheKeyAndSendsToTheKeysProject()
        {
            string output = Firebase(stub.Url + "token").SendV2(Push("device-1"));

            var received = Assert.Single(stub.Received("firebase"));
            // SendV2 returns the service's response body as a raw JSON string.
            Assert.StartsWith("{\"name\":\"projects/test-project/messages/", output);
            Assert.Equal("test-project", (string)received["project"]);
            Assert.Equal("device-1", (string)received["body"]["message"]["token"]);
            Assert.Equal("Your account is ready.", (string)received["body"]["message"]["notification"]["body"]);
        }

        [Fact]
        public void KaptureSendsTheNotificationWithTheSessionCookies()
        {
            string output = Kapture().Send(new KaptureModels.RequestParameters { employee_code = "E1042", message = "Approved" });

            var received = Assert.Single(stub.Received("kapture"));
            Assert.Contains("\"status\":\"success\"", output);
            Assert.Equal("E1042", (string)received["employee_code"]);
            Assert.Equal("Approved", (string)received["message"]);
        }

        [Fact]
        public void ABlankRecipientIsRefusedWithoutACall()
        {
            // The key's token endpoint is unreachable, so asking it for a token would throw.
            Assert.Equal("Invalid recipient.", Firebase("http://127.0.0.1:1/token").SendV2(Push(" ")));
            // A whitespace employee_code is refused in the same way, and the empty kapture outbox
            // below shows that no request was made.
            Assert.Equal("Invalid recipient.", Kapture().Send(new KaptureModels.RequestParameters { employee_code = " ", message = "Approved" }));
            var netcore = new NetCoreEmail(new NetCore.APIDetails { apiKey = "netcore-test-key", api = stub.Url + "v5/mail/send" }, stub.Configuration);
            // An empty "to" gives a response whose message is "InValid Email Address", spelled as
            // shown, with nothing sent to the netcore stub.
            Assert.Equal("InValid Email Address", netcore.SendEmail(new NetCore.RequestParameters { to = "", subject = "Welcome" }).message);
            Assert.Empty(stub.Received("kapture"));
            Assert.Empty(stub.Received("netcore"));
        }
    }
}
