// Stand-in for the outside HTTP services that Galravia.Communication calls, for runs and tests on
// this machine: Mailgun, Pepipost, Netcore, CM Workplace, Kapture, Firebase (its token endpoint, a
// plain stand-in for a sign-in service, and its send) and the links that attachments are fetched
// from (GET /files/{name}, from the Files folder). None of those services: each route checks the
// credential that this app's settings name and the fields the library sends, refuses with a 4xx
// and a reason otherwise, keeps each accepted message as one JSON file in the Outbox folder, prints
// one line for it, and answers with an id made for that message.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;
using MimeKit;

StubServer.Build(args).Run();

public static class StubServer
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var settings = app.Configuration;
        string outbox = Path.GetFullPath(settings["Outbox"], app.Environment.ContentRootPath);
        string files = Directory.CreateDirectory(Path.GetFullPath(settings["Files"], app.Environment.ContentRootPath)).FullName;
        var issuedTokens = new ConcurrentDictionary<string, bool>();

        string Keep(string service, string recipients, object received)
        {
            string id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(outbox);
            File.WriteAllText(Path.Combine(outbox, $"{service}-{id}.json"), JsonSerializer.Serialize(new { service, id, received }, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            Console.WriteLine($"{service}: accepted {id} for {recipients}");
            return id;
        }

        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(files), RequestPath = "/files", ServeUnknownFileTypes = true });

        app.MapPost("/{domain}/messages", async (HttpRequest request, string domain) =>
        {
            if (!IsBasicAuth(request, "api", settings["Mailgun:Key"])) return Refuse(401, "Forbidden: wrong API key");
            var form = await request.ReadFormAsync();
            if (string.IsNullOrEmpty(form["from"]) || form["to"].Count == 0) return Refuse(400, "'from' and 'to' are required");
            if (string.IsNullOrEmpty(form["html"]) && string.IsNullOrEmpty(form["text"]) && string.IsNullOrEmpty(form["template"])) return Refuse(400, "Need at least one of 'text', 'html' or 'template' parameters specified");
            string id = Keep("mailgun", string.Join(",", form["to"]), new { domain, fields = Fields(form), files = Files(form) });
            return Results.Json(new { id = $"<{id}@{domain}>", message = "Queued. Thank you." });
        });

        app.MapPost("/{domain}/messages.mime", async (HttpRequest request, string domain) =>
        {
            if (!IsBasicAuth(request, "api", settings["Mailgun:Key"])) return Refuse(401, "Forbidden: wrong API key");
            var form = await request.ReadFormAsync();
            var file = form.Files["message"];
            if (form["to"].Count == 0 || file == null) return Refuse(400, "'to' and the file 'message' are required");
            var message = MimeMessage.Load(file.OpenReadStream());
            var parts = message.BodyParts.OfType<MimePart>().Select(part => new
            {
                type = part.ContentType.MimeType,
                method = part.ContentType.Parameters["method"],
                fileName = part.FileName,
                calendarMethod = part.ContentType.MimeType == "text/calendar" ? CalendarMethod(part) : null
            });
            string id = Keep("mailgun", string.Join(",", form["to"]), new { domain, fields = Fields(form), from = message.From.ToString(), subject = message.Subject, parts });
            return Results.Json(new { id = $"<{id}@{domain}>", message = "Queued. Thank you." });
        });

        app.MapPost("/sendEmail", async (HttpRequest request) =>
        {
            if (request.Headers["api_key"] != settings["Pepipost:Key"]) return Refuse(401, "Unauthorized: wrong api_key");
            var mail = await JsonNode.ParseAsync(request.Body);
            string recipient = (string)mail?["personalizations"]?[0]?["recipient"];
            if (string.IsNullOrEmpty(recipient) || string.IsNullOrEmpty((string)mail["from"]?["fromEmail"]) || string.IsNullOrEmpty((string)mail["subject"]) || string.IsNullOrEmpty((string)mail["content"]))
                return Refuse(400, "personalizations.recipient, from.fromEmail, subject and content are required");
            var attachments = (mail["attachments"]?.AsArray() ?? new JsonArray()).Select(a => a == null ? null : new { fileName = (string)a["fileName"], size = Convert.FromBase64String((string)a["fileContent"]).Length });
            string id = Keep("pepipost", recipient, new { mail = Without(mail, "attachments"), attachments });
            return Results.Json(new { data = new { message_id = id }, message = "Success" });
        });

        app.MapPost("/v5/mail/send", async (HttpRequest request) =>
        {
            if (request.Headers["api_key"] != settings["Netcore:Key"]) return Refuse(401, "Unauthorized: wrong api_key");
            var mail = await JsonNode.ParseAsync(request.Body);
            var to = mail?["personalizations"]?[0]?["to"]?.AsArray().Select(x => (string)x["email"]).ToList();
            if (to == null || to.Count == 0 || string.IsNullOrEmpty((string)mail["from"]?["email"]) || string.IsNullOrEmpty((string)mail["subject"]))
                return Refuse(400, "from.email, subject and personalizations.to are required");
            var attachments = (mail["attachments"]?.AsArray() ?? new JsonArray()).Select(a => new { name = (string)a["name"], type = (string)a["type"], size = Convert.FromBase64String((string)a["content"]).Length });
            string id = Keep("netcore", string.Join(",", to), new { mail = Without(mail, "attachments"), attachments });
            return Results.Json(new { data = new { message_id = id }, message = "OK", status = "success" });
        });

        app.MapPost("/CMWorkplace/SendMessage/{domainID}/{templateIdentifier}", async (HttpRequest request, string domainID, string templateIdentifier) =>
        {
            if (!IsBasicAuth(request, settings["CMWorkplace:AppID"], settings["CMWorkplace:SecretKey"])) return Refuse(401, "Unauthorized: wrong app id or secret key");
            var form = await request.ReadFormAsync();
            if (string.IsNullOrEmpty(form["RECIPIENT_TO"]) || string.IsNullOrEmpty(form["I_SENDER"]) || string.IsNullOrEmpty(request.Headers["I_SENDER"]))
                return Refuse(400, "RECIPIENT_TO and I_SENDER are required");
            var headers = request.Headers.Where(h => h.Key.StartsWith("I_") || h.Key.StartsWith("RECIPIENT_")).ToDictionary(h => h.Key, h => h.Value.ToString());
            string id = Keep("cmworkplace", form["RECIPIENT_TO"], new { domainID, templateIdentifier, headers, fields = Fields(form), files = Files(form) });
            return Results.Json(new { id, message = "Message queued" });
        });

        app.MapPost("/kapture/notification", async (HttpRequest request) =>
        {
            var sessions = request.Headers.Cookie.ToString().Split(';').Select(c => c.Trim().Split('=', 2)).Where(c => c.Length == 2 && c[0] == "JSESSIONID").Select(c => c[1]).ToList();
            if (!sessions.Contains(settings["Kapture:Key"]) || !sessions.Contains(settings["Kapture:SecretKey"])) return Refuse(401, "Unauthorized: no valid JSESSIONID");
            var notification = await JsonNode.ParseAsync(request.Body);
            string employee = (string)notification?["employee_code"];
            if (string.IsNullOrEmpty(employee)) return Refuse(400, "employee_code is required");
            string id = Keep("kapture", employee, notification);
            return Results.Json(new { status = "success", id });
        });

        app.MapPost("/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string[] jwt = form["assertion"].ToString().Split('.');
            if (form["grant_type"] != "urn:ietf:params:oauth:grant-type:jwt-bearer" || jwt.Length != 3) return Refuse(400, "invalid_grant: a JWT-bearer assertion is required");
            // Google's token endpoint checks the assertion's signature, audience and expiry. This
            // stub only decodes the claims and checks iss and scope, so any assertion that carries
            // the right client email passes.
            var claims = JsonNode.Parse(Base64UrlDecode(jwt[1]));
            if ((string)claims["iss"] != settings["Firebase:ClientEmail"]) return Refuse(401, "invalid_client: unknown service account");
            if (!((string)claims["scope"] ?? "").Contains("firebase.messaging")) return Refuse(400, "invalid_scope");
            string token = Guid.NewGuid().ToString("N");
            // A token stays valid for the stub's whole run, and the expires_in of 3600 is never
            // enforced; Google rejects a token once it has expired.
            issuedTokens[token] = true;
            return Results.Json(new { access_token = token, expires_in = 3600, token_type = "Bearer" });
        });

        app.MapPost("/v1/projects/{project}/messages:send", async (HttpRequest request, string project) =>
        {
            string authorization = request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Bearer ") || !issuedTokens.ContainsKey(authorization.Substring(7))) return Refuse(401, "UNAUTHENTICATED: the bearer token was not issued here");
            var body = await JsonNode.ParseAsync(request.Body);
            string token = (string)body?["message"]?["token"];
            // Firebase's v1 send also accepts a topic or condition in place of a token, and it
            // refuses tokens that belong to no registered app. This stub refuses any message
            // without message.token and accepts any non-empty token string.
            if (string.IsNullOrEmpty(token)) return Refuse(400, "INVALID_ARGUMENT: message.token is required");
            string id = Keep("firebase", token, new { project, body });
            return Results.Json(new { name = $"projects/{project}/messages/{id}" });
        });

        return app;
    }

    static IResult Refuse(int status, string reason) => Results.Text(reason, statusCode: status);

    static bool IsBasicAuth(HttpRequest request, string user, string password)
    {
        string header = request.Headers.Authorization.ToString();
        return header.StartsWith("Basic ") && Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))) == user + ":" + password;
    }

    static Dictionary<string, string[]> Fields(IFormCollection form) => form.ToDictionary(f => f.Key, f => f.Value.ToArray());

    static IEnumerable<object> Files(IFormCollection form) => form.Files.Select(f => new { name = f.Name, fileName = f.FileName, size = f.Length });

    static JsonNode Without(JsonNode node, string property)
    {
        var copy = node.DeepClone().AsObject();
        copy.Remove(property);
        return copy;
    }

    static string CalendarMethod(MimePart part)
    {
        using var stream = new MemoryStream();
        part.Content.DecodeTo(stream);
        return Encoding.UTF8.GetString(stream.ToArray()).Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("METHOD:"))?.Substring(7);
    }

    static string Base64UrlDecode(string text)
    {
        text = text.Replace('-', '+').Replace('_', '/');
        return Encoding.UTF8.GetString(Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=')));
    }
}
