// Plays the library's caller, the back end that holds the queue: builds the class of one channel
// from a JSON file of that channel's details and request, calls its Send as the caller would, and
// prints what Send returned.
//   dotnet run --project examples -- <channel> <file.json>
using Galravia.Communication.ChatMode;
using Galravia.Communication.CMWorkplace;
using Galravia.Communication.Emails;
using Galravia.Communication.Models.Queue;
using Galravia.Communication.PushNotifications;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Models = Galravia.Communication.Models;

// Settings are read from appsettings.json beside the built program, not from the working folder,
// and are passed to every channel below except Firebase and Kapture.
var configuration = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
// args[1] names the JSON file; its top-level "details" and "request" properties hold each
// channel's settings and message.
var input = JObject.Parse(File.ReadAllText(args[1]));
// Part converts one top-level property to the type that the case needs; with Newtonsoft's default
// settings, JSON properties that the type lacks are ignored.
T Part<T>(string name) => input[name].ToObject<T>();

object result;
switch (args[0])
{
    case "cmworkplace":
        // CM Workplace, SMTP and SendGrid all take the caller's QueueItem as it is.
        result = new CMWorkplace(Part<Models.CMWorkplace.APIDetails>("details"), configuration).Send(Part<QueueItem>("request"));
        break;
    case "teams":
        // The Teams client is disposable, so it lives only for this one call; its Send returns a
        // task, and .Result blocks until that task ends.
        using (var teams = new MicrosoftTeamsChat(Part<Models.ChatMode.MicrosoftTeamsChat.APIDetails>("details"), configuration))
        {
            result = teams.Send(Part<Models.ChatMode.MicrosoftTeamsChat.RequestParameters>("request")).Result;
        }
        break;
    case "azuremail":
        var azureMail = new AzureMail(Part<Models.Emails.Azure.APIDetails>("details"), configuration);
        var azureRequest = Part<Models.Emails.Azure.RequestParameters>("request");
        // CreateRequestFiles turns the request's attachment paths into key and value pairs, which
        // are passed to Send along with the request.
        result = azureMail.Send(azureRequest, azureMail.CreateRequestFiles(azureRequest.attachment)).Result;
        break;
    case "mailgun":
        var mailgun = new Mailgun(Part<Models.Emails.Mailgun.APIDetails>("details"), configuration);
        var mailgunRequest = Part<Models.Emails.Mailgun.RequestParameters>("request");
        // Mailgun's request is first turned into form parameters and files; this Send returns its
        // result directly rather than as a task.
        result = mailgun.Send(mailgun.CreateRequestParameters(mailgunRequest), mailgun.CreateRequestFiles(mailgunRequest));
        break;
    case "netcore":
        result = new NetCoreEmail(Part<Models.Emails.NetCore.APIDetails>("details"), configuration).SendEmail(Part<Models.Emails.NetCore.RequestParameters>("request"));
        break;
    case "netcore-send":
        // Calls Send directly, with an empty list of Request, a type that has no members.
        result = new NetCoreEmail(Part<Models.Emails.NetCore.APIDetails>("details"), configuration).Send(Part<Models.Emails.NetCore.RequestParameters>("request"), new List<Models.Emails.NetCore.Request>());
        break;
    case "pepipost":
        var pepipost = new Pepipost(Part<Models.Emails.Pepipost.APIDetails>("details"), configuration);
        // Pepipost's attachments come from a separate top-level "attachments" array of links, not
        // from "request".
        result = pepipost.Send(Part<Models.Emails.Pepipost.RequestParameters>("request"), pepipost.CreateRequestFiles(Part<string[]>("attachments")));
        break;
    case "smtp":
        result = new SMTP(Part<Models.Emails.SMTP.SMTPDetails>("details"), configuration).Send(Part<QueueItem>("request"));
        break;
    case "sendgrid":
        result = new Galravia.Communication.Emails.SendGrid(Part<Models.Emails.SendGrid.APIDetails>("details"), configuration).Send(Part<QueueItem>("request"));
        break;
    case "firebase":
        // Firebase and Kapture are built from their details alone, without configuration.
        result = new Firebase(Part<Models.PushNotifications.Firebase.APIDetails>("details")).SendV2(Part<Models.PushNotifications.Firebase.RequestParametersV2>("request"));
        break;
    case "kapture":
        result = new Kapture(Part<Models.PushNotifications.Kapture.APIDetails>("details")).Send(Part<Models.PushNotifications.Kapture.RequestParameters>("request"));
        break;
    default:
        // Any other channel name prints the valid names and ends the run with exit code 2.
        Console.Error.WriteLine("channels: cmworkplace teams azuremail mailgun netcore netcore-send pepipost smtp sendgrid firebase kapture");
        return 2;
}
// A string result is printed as it is; anything else, null included, is printed as indented JSON.
Console.WriteLine(result as string ?? JsonConvert.SerializeObject(result, Formatting.Indented));
return 0;
