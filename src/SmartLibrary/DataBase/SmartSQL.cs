using Microsoft.Data.Sqlite;
using SmartLibrary.Common.Statics;
using SmartLibrary.Extensions;

namespace SmartLibrary.DataBase
{
    public interface ISmartSQL : IDisposable
    {
        object SelectJson(string query);
    }

    /// <summary>
    /// Runs the SQL it is given on a SQLite database and returns the rows as JSON text.
    /// </summary>
    public class SmartSQL : ISmartSQL
    {
        private readonly SqliteConnection connection;

        /// <summary>
        /// The container's constructor (it cannot supply a string): the default connection string.
        /// </summary>
        public SmartSQL() : this(SQLStatics.ConnectionString) { }

        public SmartSQL(string connectionString)
        {
            connection = new SqliteConnection(connectionString);
        }

        /// <summary>
        /// The rows as a JSON array of objects, column name to value.
        /// </summary>
        public object SelectJson(string query)
        {
            if (connection.State != System.Data.ConnectionState.Open) connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = query;
            using var reader = command.ExecuteReader();
            var rows = new List<Dictionary<string, object>>();
            while (reader.Read())
            {
                var row = new Dictionary<string, object>();
                for (int i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
            return rows.ToJson();
        }

        public void Dispose() => connection.Dispose();
    }
}
