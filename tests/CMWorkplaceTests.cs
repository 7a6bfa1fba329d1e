/*
 * Sends one queued item through the CM Workplace channel to the shared stub server. The checks
 * read the JSON that the stub kept and trace where each QueueItem field landed in the posted
 * request: the route, the headers, the form fields or the uploaded files.
 */
using Galravia.Communication.Models.Queue;
using Xunit;
using APIDetails = Galravia.Communication.Models.CMWorkplace.APIDetails;

namespace Galravia.Communication.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test and never runs tests of one collection in parallel,
    /// so clearing the outbox in the constructor leaves only this test's messages.
    /// </summary>
    [Collection("stub")]
    public class CMWorkplaceTests
    {
        private readonly StubFixture stub;

        public CMWorkplaceTests(StubFixture stub)
        {
            this.stub = stub;
            stub.ClearOutbox();
        }

        [Fact]
        public void SendPostsTheMessageWithItsAttachmentAndReturnsTheAnswer()
        {
            // appID and SecrectKey must match the stub's CMWorkplace:AppID and
            // CMWorkplace:SecretKey settings, or the stub answers 401.
            var cm = new CMWorkplace.CMWorkplace(new APIDetails { api = stub.Url, appID = "cm-app", SecrectKey = "cm-secret" }, stub.Configuration);

            string output = cm.Send(new QueueItem
            {
                Ref_Domain_ID = "42", TemplateIdentifier = "WELCOME", From = "hr@galravia.test", To = "ana@galravia.test", CC = "lead@galravia.test",
                Subject = "Welcome", Body = "<p>Welcome</p>", Attachment = stub.Link("agenda.txt", "Agenda")
            });

            Assert.Contains("Message queued", output);
            var received = Assert.Single(stub.Received("cmworkplace"));
            Assert.Equal("42", (string)received["domainID"]);
            Assert.Equal("WELCOME", (string)received["templateIdentifier"]);
            // The recipient is read from the request headers, while CC and the body arrive as form
            // fields.
            Assert.Equal("ana@galravia.test", (string)received["headers"]["RECIPIENT_TO"]);
            Assert.Equal("lead@galravia.test", (string)received["fields"]["RECIPIENT_CC"][0]);
            Assert.Equal("<p>Welcome</p>", (string)received["fields"]["I_CONTENT"][0]);
            Assert.Equal("agenda.txt", (string)received["files"][0]["fileName"]);
        }
    }
}
