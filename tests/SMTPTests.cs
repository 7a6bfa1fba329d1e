/*
 * Tests for the SMTP email sender against a netDumbster server on a random loopback port, plus the
 * SQLite EventProcessing table that the fixture creates. The constructor makes sure there are rows
 * for this test's event id and for Guid.Empty, both with IsFailed set to 0, so FailedEvents can
 * tell whether a send flagged an event. The cases cover delivery, sending through the server the
 * instance was built with, a refusal that sends the mail to support, and an unreachable server
 * that flags the event and notifies support through Mailgun.
 */
using Galravia.Communication.Models.Emails.SMTP;
using Galravia.Communication.Models.Queue;
using netDumbster.smtp;
using Xunit;

namespace Galravia.Communication.Tests
{
    [Collection("stub")]
    public class SMTPTests : IDisposable
    {
        private readonly StubFixture stub;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own server, which
        /// Dispose shuts down.
        /// </summary>
        private readonly SimpleSmtpServer server = Configuration.Configure().WithAddress(System.Net.IPAddress.Loopback).WithRandomPort().Build();
        private readonly Guid eventID = Guid.NewGuid();

        public SMTPTests(StubFixture stub)
        {
            this.stub = stub;
            stub.ClearOutbox();
            // The database is shared across tests, and the Guid.Empty row in particular is reused,
            // so the upsert resets IsFailed instead of failing on a duplicate key.
            stub.Sql("INSERT INTO EventProcessing (EventID) VALUES ($p0), ($p1) ON CONFLICT DO UPDATE SET IsFailed = 0", eventID.ToString(), Guid.Empty.ToString());
        }

        public void Dispose() => server.Dispose();

        private Emails.SMTP Smtp(SimpleSmtpServer through) => new Emails.SMTP(new SMTPDetails { Host = "127.0.0.1", Port = through.Configuration.Port }, stub.Configuration);

        /// <summary>
        /// Extras defaults to this test's event id. InlineImages is a JSON array of ContentID/Link
        /// pairs. SupportEmailID holds two comma-separated addresses, which the failure tests
        /// expect as two recipients.
        /// </summary>
        private string Send(string to, string extras = null, Emails.SMTP smtp = null) => (smtp ?? Smtp(server)).Send(new QueueItem
        {
            DomainName = "Galravia", From = "hr@galravia.test", To = to, Subject = "Welcome", Body = "<p>Welcome</p><img src=\"cid:logo\">",
            Attachment = stub.Link("agenda.txt", "Agenda"), InlineImages = $"[{{\"ContentID\":\"logo\",\"Link\":\"{stub.Link("logo.png", "png")}\"}}]",
            Extras = extras ?? eventID.ToString(),
            SupportEmailID = "support@galravia.test,desk@galravia.test", SupportManager = "manager@galravia.test", ResponsibleDeveloper = "dev@galravia.test"
        });

        /// <summary>
        /// SQLite returns integer columns as Int64, which is why the cast is to long.
        /// </summary>
        private long FailedEvents(Guid id) => (long)stub.Sql("SELECT IsFailed FROM EventProcessing WHERE EventID = $p0", id.ToString());

        [Fact]
        public void SendDeliversTheMailWithItsAttachmentAndTheInlineImageByContentID()
        {
            string output = Send("ana@galravia.test");

            // The sender returns its status as a JSON-quoted string.
            Assert.Equal("\"E-mail sent successfully\"", output);
            var mail = Assert.Single(server.ReceivedEmail);
            Assert.Equal("ana@galravia.test", Assert.Single(mail.ToAddresses).Address);
            // The inline image must carry Content-ID <logo> so that the html's cid:logo resolves
            // to it.
            Assert.Contains("Content-Type: image/png\r\nContent-Transfer-Encoding: base64\r\nContent-ID: <logo>", mail.Data);
            Assert.Contains("name=agenda.txt", mail.Data);
            Assert.Equal(0, FailedEvents(eventID));
        }

        [Fact]
        public void EachInstanceSendsThroughTheServerItWasBuiltWith()
        {
            // A second server is built after the first, and another instance is created for it, to
            // show that the first instance does not switch to the later port.
            using var other = Configuration.Configure().WithAddress(System.Net.IPAddress.Loopback).WithRandomPort().Build();
            var smtp = Smtp(server);
            Smtp(other);

            Assert.Equal("\"E-mail sent successfully\"", Send("ana@galravia.test", smtp: smtp));
            Assert.Single(server.ReceivedEmail);
            Assert.Empty(other.ReceivedEmail);
        }

        [Fact]
        public void WhenTheServerRefusesTheUserSupportGetTheMailWithEachAttachmentOnce()
        {
            // The server refuses a domain-literal address; the item's Extras is no event id.
            string output = Send("ana@[127.0.0.1]", extras: "not-an-event-id");

            // The refusal comes back as a quoted "SMTP Error" instead of an exception text.
            Assert.Equal("\"SMTP Error\"", output);
            var mail = Assert.Single(server.ReceivedEmail);
            Assert.Equal(new[] { "support@galravia.test", "desk@galravia.test" }, mail.ToAddresses.Select(a => a.Address));
            // The support subject is built as "Communication Management | DomainName | SMTP |
            // Subject".
            Assert.Equal("Communication Management | Galravia | SMTP | Welcome", mail.Subject);
            // Splitting on the attachment's name leaves exactly one piece after it, so the
            // attachment appears in the mail only once.
            Assert.Single(mail.Data.Split("name=agenda.txt").Skip(1));
            // Extras here is no GUID, and the Guid.Empty row stays at 0, so no event is flagged.
            Assert.Equal(0, FailedEvents(Guid.Empty));
            Assert.Empty(stub.Received("mailgun"));
        }

        [Fact]
        public void WhenNoServerAnswersTheEventIsFlaggedAndSupportAreToldThroughMailgun()
        {
            // With the server stopped, the connection fails, and this takes the path through the
            // exception.
            server.Stop();

            string output = Send("ana@galravia.test");

            Assert.Contains("SmtpException", output);
            // The event named by Extras is flagged with IsFailed = 1.
            Assert.Equal(1, FailedEvents(eventID));
            var notice = Assert.Single(stub.Received("mailgun"))["fields"];
            Assert.Equal(new[] { "support@galravia.test", "desk@galravia.test" }, notice["to"].AsArray().Select(x => (string)x));
            // The notice goes to the support addresses, with the manager in cc and the developer
            // in bcc.
            Assert.Equal("manager@galravia.test", (string)notice["cc"].AsArray().Single());
            Assert.Equal("dev@galravia.test", (string)notice["bcc"].AsArray().Single());
            Assert.Equal("Communication Management | Galravia| SMTP Error", (string)notice["subject"][0]);
        }
    }
}
