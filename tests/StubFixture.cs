using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Galravia.Communication.Tests
{
    /// <summary>
    /// Starts the stand-in for the outside HTTP services (stubs/) on a free port of 127.0.0.1, with
    /// its own folders for the files it serves and the messages it keeps, and gives the library the
    /// settings its caller would: the Mailgun fallback pointing at the stand-in and a SQLite database.
    /// </summary>
    public class StubFixture : IAsyncLifetime
    {
        public const string MailgunKey = "mailgun-test-key";
        private readonly string folder = Directory.CreateTempSubdirectory("galravia-tests-").FullName;
        private WebApplication app;

        public string Url { get; private set; }
        public IConfiguration Configuration { get; private set; }
        private string Outbox => Path.Combine(folder, "outbox");
        private string Database => Path.Combine(folder, "communication.db");

        public async Task InitializeAsync()
        {
            app = StubServer.Build(new[]
            {
                "--urls=http://127.0.0.1:0", $"--Outbox={Outbox}", $"--Files={Path.Combine(folder, "files")}",
                $"--Mailgun:Key={MailgunKey}", "--Pepipost:Key=pepipost-test-key", "--Netcore:Key=netcore-test-key",
                "--CMWorkplace:AppID=cm-app", "--CMWorkplace:SecretKey=cm-secret",
                "--Kapture:Key=kapture-session", "--Kapture:SecretKey=kapture-secret",
                "--Firebase:ClientEmail=push@test-project.iam.gserviceaccount.com"
            });
            await app.StartAsync();
            Url = app.Urls.First() + "/";
            Configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["MailgunAPI"] = Url, ["MailgunDomain"] = "mg.test", ["MailgunKey"] = MailgunKey, ["FromEmail"] = "noreply@galravia.test",
                ["ConnectionStrings:Communication"] = "Data Source=" + Database
            }).Build();
            Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "EventProcessing.sql")));
        }

        public async Task DisposeAsync()
        {
            await app.DisposeAsync();
            SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }

        /// <summary>Puts a file where the stand-in serves it, and returns its link.</summary>
        public string Link(string name, string content)
        {
            File.WriteAllText(Path.Combine(folder, "files", name), content);
            return Url + "files/" + name;
        }

        /// <summary>What the stand-in kept of each message that the service accepted.</summary>
        public List<JsonNode> Received(string service) => Directory.Exists(Outbox)
            ? Directory.GetFiles(Outbox, service + "-*.json").Select(f => JsonNode.Parse(File.ReadAllText(f))["received"]).ToList()
            : new List<JsonNode>();

        public void ClearOutbox()
        {
            if (Directory.Exists(Outbox)) Directory.Delete(Outbox, true);
        }

        /// <summary>Runs the SQL on the test database, its values bound as $p0, $p1 and so on.</summary>
        public object Sql(string sql, params object[] values)
        {
            using var connection = new SqliteConnection("Data Source=" + Database);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("$p" + i, values[i]);
            return command.ExecuteScalar();
        }
    }

    [CollectionDefinition("stub")]
    public class StubCollection : ICollectionFixture<StubFixture>
    {
    }
}
