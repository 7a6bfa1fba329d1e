/*
 * Tests for the Mailgun email sender, run against the shared stub server. Each test builds a
 * request through the Send helper, which passes it to CreateRequestParameters and
 * CreateRequestFiles and posts the result. The test then reads back what the stub recorded under
 * "mailgun". The constructor clears the outbox so that each test sees only its own messages. The
 * four cases are: a plain form post with attachments and an inline image, an ICS attachment sent
 * as a MIME message, an inline image with no HTML that fails before any call, and a wrong key
 * returning the status and body.
 */
using Galravia.Communication.Models.Emails;
using Galravia.Communication.Models.Emails.Mailgun;
using Xunit;

namespace Galravia.Communication.Tests
{
    /// <summary>
    /// The "stub" collection gives every test class in it one StubFixture, and xUnit runs the tests
    /// in a collection one after another, so they never write to the outbox at the same time.
    /// </summary>
    [Collection("stub")]
    public class MailgunTests
    {
        private readonly StubFixture stub;

        public MailgunTests(StubFixture stub)
        {
            this.stub = stub;
            // The fixture outlives each test, so without this Assert.Single would also count
            // messages that earlier tests left behind.
            stub.ClearOutbox();
        }

        /// <summary>
        /// The key defaults to the one the stub accepts, and the flag is copied into
        /// IsCalendarInviteasEmailAttachment, which picks how an ICS attachment is marked.
        /// </summary>
        private SendResponse Send(RequestParameters request, bool isCalendarInviteasEmailAttachment = false, string key = StubFixture.MailgunKey)
        {
            var mailgun = new Emails.Mailgun(new APIDetails { apiKey = key, domain = "mg.test", api = stub.Url, IsCalendarInviteasEmailAttachment = isCalendarInviteasEmailAttachment }, stub.Configuration);
            // The form fields and the files are both built from the same request on the same
            // instance and then handed to Send together.
            return mailgun.Send(mailgun.CreateRequestParameters(request), mailgun.CreateRequestFiles(request));
        }

        [Fact]
        public void SendPostsTheFormWithAttachmentsAndTheInlineImageRenamedToItsContentID()
        {
            var response = Send(new RequestParameters
            {
                from = "hr@galravia.test", to = new[] { "ana@galravia.test", "ben@galravia.test" }, subject = "Welcome", o_tag = new[] { "onboarding" },
                html = "<img src=\"cid:companylogo\">", attachment = new[] { stub.Link("agenda.txt", "Agenda") },
                inline = new List<InlineImage> { new InlineImage { ContentID = "companylogo", Link = stub.Link("logo.png", "png") } }
            });

            var received = Assert.Single(stub.Received("mailgun"));
            Assert.StartsWith("<", response.id);
            Assert.Equal("Queued. Thank you.", response.message);
            Assert.Equal(new[] { "ana@galravia.test", "ben@galravia.test" }, received["fields"]["to"].AsArray().Select(x => (string)x));
            Assert.Equal("onboarding", (string)received["fields"]["o:tag"][0]);
            // The inline image's cid is expected to gain the linked file's extension, so
            // "companylogo" served from "logo.png" becomes "companylogo.png" in the html.
            Assert.Equal("<img src=\"cid:companylogo.png\">", (string)received["fields"]["html"][0]);
            // Each file is matched as form field name and file name, so attachments go under
            // "attachment" and inline images under "inline".
            Assert.Equal(new[] { "attachment:agenda.txt", "inline:companylogo.png" }, received["files"].AsArray().Select(f => $"{f["name"]}:{f["fileName"]}"));
        }

        /// <summary>
        /// Rows one and two differ only in the flag: with it off, the calendar part keeps REQUEST
        /// as its method; with it on, the part has no method and the calendar says PUBLISH. Row
        /// three expects CANCEL for a "Cancelled" subject, even though the ICS text says REQUEST.
        /// </summary>
        [Theory]
        [InlineData(false, "Training on Monday", "REQUEST", "REQUEST")]
        [InlineData(true, "Training on Monday", null, "PUBLISH")]
        [InlineData(false, "Training Cancelled: Monday", "CANCEL", "CANCEL")]
        public void AnIcsAttachmentGoesAsAMimeMessageWithTheCalendarMethod(bool asAttachment, string subject, string partMethod, string calendarMethod)
        {
            string ics = stub.Link("invite.ics", "BEGIN:VCALENDAR\r\nMETHOD:REQUEST\r\nBEGIN:VEVENT\r\nSUMMARY:Training\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");

            var response = Send(new RequestParameters
            {
                from = "HR <hr@galravia.test>", to = new[] { "ana@galravia.test" }, subject = subject, html = "<p>Invite</p><img src=\"cid:companylogo\">",
                attachment = new[] { ics, stub.Link("agenda.txt", "Agenda") }, inline = new List<InlineImage> { new InlineImage { ContentID = "companylogo", Link = stub.Link("logo.png", "png") } }
            }, asAttachment);

            var received = Assert.Single(stub.Received("mailgun"));
            Assert.Equal("Queued. Thank you.", response.message);
            Assert.Equal("ana@galravia.test", (string)received["fields"]["to"][0]);
            // Here the subject is read from the top of the record rather than from the form
            // fields, because the send goes as a whole MIME message.
            Assert.Equal(subject, (string)received["subject"]);
            var calendar = Assert.Single(received["parts"].AsArray(), p => (string)p["type"] == "text/calendar");
            Assert.Equal(partMethod, (string)calendar["method"]);
            Assert.Equal(calendarMethod, (string)calendar["calendarMethod"]);
            // The other attachment and the renamed inline image still travel as parts of the same
            // message.
            var fileNames = received["parts"].AsArray().Select(p => (string)p["fileName"]).ToList();
            Assert.Contains("agenda.txt", fileNames);
            Assert.Contains("companylogo.png", fileNames);
        }

        [Fact]
        public void AnInlineImageWithNoHtmlToShowItFailsTheSend()
        {
            var request = new RequestParameters
            {
                from = "hr@galravia.test", to = new[] { "ana@galravia.test" }, text = "Welcome",
                inline = new List<InlineImage> { new InlineImage { ContentID = "companylogo", Link = stub.Link("logo.png", "png") } }
            };

            Assert.ThrowsAny<Exception>(() => Send(request));
            // An empty outbox shows the failure is raised before anything is posted.
            Assert.Empty(stub.Received("mailgun"));
        }

        [Fact]
        public void ARefusedCallReturnsTheStatusAndTheBody()
        {
            var response = Send(new RequestParameters { from = "hr@galravia.test", to = new[] { "ana@galravia.test" }, html = "<p>Hi</p>" }, key: "wrong-key");

            // On a refused call, id holds the HTTP status text and message holds the response
            // body.
            Assert.Equal("Unauthorized", response.id);
            Assert.Equal("Forbidden: wrong API key", response.message);
            Assert.Empty(stub.Received("mailgun"));
        }
    }
}
