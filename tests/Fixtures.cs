using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Windows.Forms;
using Mono.Data.Sqlite;

namespace BackEnd.Tests
{
    /// <summary>
    /// Card configuration files made from cardconfig.sql, the product database, and the boxes that DB shows.
    /// </summary>
    static class Fixtures
    {
        public const string Dsn = "BackEndTests";

        /// <summary>
        /// Runs SQL on the product database and gives the first value it selects.
        /// </summary>
        public static object Sql(string sql, params object[] values)
        {
            using (OdbcConnection connection = new OdbcConnection("DSN=" + Dsn))
            using (OdbcCommand command = new OdbcCommand(sql, connection))
            {
                connection.Open();
                foreach (object value in values)
                {
                    command.Parameters.AddWithValue("?", value);
                }
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Makes a card configuration file with the given CARDCONFIG settings (name, value pairs),
        /// FIELDCONFIG rows (table, field; FIELDINDEX counts from 1) and FIELDRELATIONSHIPS rows
        /// (foreign key field, key field, table).
        /// </summary>
        public static string CardConfig(string[] settings, string[] fields, params string[] relationships)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                Run(connection, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cardconfig.sql")));
                for (int i = 0; i < settings.Length; i += 2)
                {
                    Run(connection, "INSERT INTO CARDCONFIG VALUES (?, ?)", settings[i], settings[i + 1]);
                }
                for (int i = 0; i < fields.Length; i += 2)
                {
                    Run(connection, "INSERT INTO FIELDCONFIG VALUES (?, '', ?, ?, '')", i / 2 + 1, fields[i], fields[i + 1]);
                }
                for (int i = 0; i < relationships.Length; i += 3)
                {
                    Run(connection, "INSERT INTO FIELDRELATIONSHIPS VALUES (?, ?, '', ?, '')", relationships[i], relationships[i + 1], relationships[i + 2]);
                }
            }
            return path;
        }

        static void Run(SqliteConnection connection, string sql, params object[] values)
        {
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                foreach (object value in values)
                {
                    command.Parameters.Add(new SqliteParameter { Value = value });
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs the action, closing each box it shows from a timer, and gives the boxes' captions.
        /// </summary>
        public static List<string> CloseBoxes(Action action)
        {
            List<string> captions = new List<string>();
            using (Timer timer = new Timer())
            {
                timer.Interval = 100;
                timer.Tick += delegate
                {
                    foreach (Form form in new List<Form>(System.Linq.Enumerable.Cast<Form>(Application.OpenForms)))
                    {
                        captions.Add(form.Text);
                        form.Close();
                    }
                };
                timer.Start();
                action();
            }
            return captions;
        }
    }
}
