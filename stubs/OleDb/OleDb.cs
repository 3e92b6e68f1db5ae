// Stand-in for the Jet OLE DB provider (System.Data.OleDb), which Mono does not implement.
// Only the members that DB.cs calls: the "Data Source" file of the connection string is opened
// as an SQLite database through Mono.Data.Sqlite, and a missing file fails as Jet does.
// Compiled into quateNia.Database when not building on Windows, where the real provider stays.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>
    /// Connection to the card configuration file.
    /// </summary>
    internal class OleDbConnection : IDisposable
    {
        internal SqliteConnection m_connection;

        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder settings = new DbConnectionStringBuilder();
            settings.ConnectionString = connectionString;
            SqliteConnectionStringBuilder sqliteSettings = new SqliteConnectionStringBuilder();
            sqliteSettings.DataSource = settings["Data Source"].ToString();
            sqliteSettings.FailIfMissing = true;
            m_connection = new SqliteConnection(sqliteSettings.ConnectionString);
        }

        public void Open()
        {
            m_connection.Open();
        }

        public void Close()
        {
            m_connection.Close();
        }

        public void Dispose()
        {
            m_connection.Dispose();
        }
    }

    /// <summary>
    /// Text of a query on the card configuration file.
    /// </summary>
    internal class OleDbCommand
    {
        public OleDbConnection Connection { get; set; }
        public CommandType CommandType { get; set; }
        public string CommandText { get; set; }
    }

    /// <summary>
    /// Fills a data set from the select command.
    /// </summary>
    internal class OleDbDataAdapter : IDisposable
    {
        public OleDbCommand SelectCommand { get; set; }

        public int Fill(DataSet dataSet)
        {
            using (SqliteDataAdapter adapter = new SqliteDataAdapter(SelectCommand.CommandText, SelectCommand.Connection.m_connection))
            {
                return adapter.Fill(dataSet);
            }
        }

        public void Dispose()
        {
        }
    }
}
