/*
 * Runs the Pepipost, Netcore and Azure mail channels and checks what each one produces. The first
 * two post to the shared stub server, and the checks read the JSON that the stub kept for
 * recipients, content and attachments. The stub records each attachment by name and decoded size
 * rather than by content. The Azure test needs no server; it only checks how CreateRequestFiles
 * keys local paths.
 */
using Galravia.Communication.Emails;
using Xunit;
using NetCore = Galravia.Communication.Models.Emails.NetCore;
using Pepipost = Galravia.Communication.Models.Emails.Pepipost;

namespace Galravia.Communication.Tests
{
    [Collection("stub")]
    public class EmailApiTests
    {
        private readonly StubFixture stub;

        public EmailApiTests(StubFixture stub)
        {
            this.stub = stub;
            stub.ClearOutbox();
        }

        [Fact]
        public void PepipostSendsTheMailWithTheAttachmentsItCouldFetch()
        {
            var pepipost = new Emails.Pepipost(new Pepipost.APIDetails { apiKey = "pepipost-test-key", api = stub.Url }, stub.Configuration);
            // The first link names a file that the stub's /files route lacks, so it cannot be
            // fetched; the test expects only agenda.txt to reach the stub.
            var files = pepipost.CreateRequestFiles(new[] { stub.Url + "files/missing.pdf", stub.Link("agenda.txt", "Agenda") });

            var output = (string)pepipost.Send(new Pepipost.RequestParameters
            {
                personalizations = new[] { new Pepipost.Personalization { recipient = "ana@galravia.test" } },
                from = new Pepipost.From { fromEmail = "hr@galravia.test" }, subject = "Welcome", content = "<p>Welcome</p>"
            }, files);

            var received = Assert.Single(stub.Received("pepipost"));
            Assert.Contains("message_id", output);
            Assert.Equal("ana@galravia.test", (string)received["mail"]["personalizations"][0]["recipient"]);
            Assert.Equal("<p>Welcome</p>", (string)received["mail"]["content"]);
            var attachment = Assert.Single(received["attachments"].AsArray());
            Assert.Equal("agenda.txt", (string)attachment["fileName"]);
            // 6 is the byte length of "Agenda", the content given to stub.Link, which the stub
            // counts after decoding fileContent from base64.
            Assert.Equal(6, (int)attachment["size"]);
        }

        [Fact]
        public void NetcoreSendEmailPostsThePersonalizedMailWithItsAttachment()
        {
            // Netcore's api is the full send URL, unlike Pepipost's above, which is the stub's
            // root.
            var netcore = new NetCoreEmail(new NetCore.APIDetails { apiKey = "netcore-test-key", api = stub.Url + "v5/mail/send" }, stub.Configuration);

            var response = netcore.SendEmail(new NetCore.RequestParameters
            {
                from_email = "hr@galravia.test", to = "ana@galravia.test, ben@galravia.test", cc = "lead@galravia.test", subject = "Welcome",
                html_content = "<p>Welcome</p>", attachments = stub.Link("invite.ics", "BEGIN:VCALENDAR")
            });

            var received = Assert.Single(stub.Received("netcore"));
            Assert.Contains("\"status\":\"success\"", response.message);
            var personalization = received["mail"]["personalizations"][0];
            Assert.Equal(new[] { "ana@galravia.test", "ben@galravia.test" }, personalization["to"].AsArray().Select(x => (string)x["email"]));
            Assert.Equal("lead@galravia.test", (string)personalization["cc"][0]["email"]);
            Assert.Equal("<p>Welcome</p>", (string)received["mail"]["content"][0]["value"]);
            var attachment = Assert.Single(received["attachments"].AsArray());
            Assert.Equal("invite.ics", (string)attachment["name"]);
            // text/calendar is expected from the .ics name, and 15 is the length of
            // "BEGIN:VCALENDAR".
            Assert.Equal("text/calendar", (string)attachment["type"]);
            Assert.Equal(15, (int)attachment["size"]);
        }

        [Fact]
        public void AzureMailCreateRequestFilesKeysEachPathAsAnAttachment()
        {
            // AzureMail is built from an empty configuration alone, and these paths are never
            // created; the test expects one pair per path, in order.
            var files = new AzureMail(new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build()).CreateRequestFiles(new[] { "/tmp/a.pdf", "/tmp/b.txt" });

            Assert.Equal(new[] { "attachment=/tmp/a.pdf", "attachment=/tmp/b.txt" }, files.Select(f => f.key + "=" + f.value));
        }
    }
}
