using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using System;

namespace Galravia.Communication.BusinessLogicLayer.Events
{
    /// <summary>
    /// Records the outcome of an event's communication in the database named by the connection
    /// string "Communication" (SQLite; the table is in EventProcessing.sql).
    /// </summary>
    public class EventProcessing_BL : IDisposable
    {
        private readonly string connectionString;

        /// <summary>
        /// The second argument is the caller's own; nothing here reads it.
        /// </summary>
        public EventProcessing_BL(IConfiguration iconfiguration, string user)
        {
            connectionString = iconfiguration.GetConnectionString("Communication");
        }

        /// <summary>
        /// Marks the event failed, with the reason.
        /// </summary>
        public void UpdateFailFlag(Guid eventID, string reason)
        {
            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "UPDATE EventProcessing SET IsFailed = 1, FailReason = $reason WHERE EventID = $eventID";
                command.Parameters.AddWithValue("$reason", reason);
                command.Parameters.AddWithValue("$eventID", eventID.ToString());
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
        }
    }
}
