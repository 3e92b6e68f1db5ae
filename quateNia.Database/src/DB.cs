/*
 * Maps a card record onto rows of one or more tables in an ODBC product database, driven by
 * settings read from a separate card configuration database through OLE DB. Initialise reads the
 * CARDCONFIG, FIELDCONFIG and FIELDRELATIONSHIPS tables in that order, builds one shared SELECT
 * over all configured tables and settles whether the key field is numeric, and later calls depend
 * on that state. Read fills the in-memory field list by column position, the SetField and GetField
 * families edit and read it by USERINFO name, and Save turns it into per-table UPDATE or INSERT
 * statements run in one transaction. Photo methods move image bytes between files and the
 * configured photo table, and most failures are shown in a message box and returned as false.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Windows.Forms;
using System.Collections;
using System.Globalization;
using System.IO;

namespace quateNia.Database {

    /// <summary>
    /// Reads and writes card records and photos in the product database, using the
    /// settings held in the card configuration database.
    /// </summary>
    public class DB {

        # region Variables

        // OLE object always have a 78 byte header at the start of the image.  Need
        //   to throw this information away after extracting the data.
        private const int OLE_OFFSET = 78;

        //
        // Database connection
        private OdbcConnection m_connection;

        //
        // Configuration settings
        private bool m_allowDBDelete = false;
        private bool m_requiresLogin = false;
        /// <summary>
        /// When false, every built statement has its [ and ] characters removed so identifiers are
        /// sent unquoted; for example [CARDS].[NAME] becomes CARDS.NAME.
        /// </summary>
        private bool m_isTSql = false;
        /// <summary>
        /// Gates SavePhoto: when false, SavePhoto returns false without reading the file or
        /// touching the database.
        /// </summary>
        private bool m_photoInDb = false;
        //
        // Value of the fields
        private List<FieldValue> m_fields = new List<FieldValue>();
        //
        // Key field relationship between the key table and the other tables
        private List<FieldsRelationships> m_relationships = new List<FieldsRelationships>();
        //
        private string m_cardDB = "";                       // Path and filename to the card configuration database
        /// <summary>
        /// ReadCardConfig replaces this with a full ODBC connection string, adding Uid and Pwd when
        /// Initialise was given a username, and Open passes it straight to OdbcConnection.
        /// </summary>
        private string m_dsn = "";                          // ODBC DSN of the product database
        /// <summary>
        /// Owner prefix taken from the FIELDCONFIG rows of the key table; the photo methods also
        /// use it to qualify the photo table.
        /// </summary>
        private string m_keyTableOwner = "";
        private string m_keyTable = "";                     // Name of the key table
        private string m_keyField = "";                     // Name of the key field in the database used to identify this record
        /// <summary>
        /// Key table name qualified by its owner, such as OWN.CARDS, or the bare name when there is
        /// no owner; it is the target of card number updates, deletes, counts and the key
        /// conditions of Save and Read.
        /// </summary>
        private string m_masterTableName = "";

        /// <summary>
        /// Set by Initialise from its keyFieldType argument or from the schema; decides whether key
        /// values go into the SQL as number literals or as quoted or ?-bound text.
        /// </summary>
        private bool m_keyFieldNumeric = true;              // If True, key field is a number; if False, it is a text string
        /// <summary>
        /// Updated by Read from the PSYS_SERIAL column; IsEOF counts the cards numbered above it.
        /// </summary>
        private int m_recordNumber = 0;                     // Card number of the record last read

        /// <summary>
        /// Maps each table name used by the fields to its owner, or to an empty string; filled by
        /// BuildSelectSQLCommand and walked by the statement builders and GetFieldTypes.
        /// </summary>
        private Hashtable m_tables = new Hashtable();       // List of the tables in the query
        private bool m_allowDBUpdate = true;                // True if the database can be updated; False if it is a read only database

        //
        // This is the basic select invovling all the tables and their relationships
        private string m_basicSelect = "";
        /// <summary>
        /// Per-table INSERT text keyed by table name, rebuilt by BuildInsertSQLCommand on each Save
        /// of a new record.
        /// </summary>
        private Hashtable m_insertCommands = new Hashtable();
        /// <summary>
        /// Per-table UPDATE text keyed by table name, rebuilt by BuildUpdateSQLCommand on each Save
        /// of an existing record.
        /// </summary>
        private Hashtable m_updateCommands = new Hashtable();
        private Hashtable m_insertParameters = new Hashtable();    // Text values of the insert commands, in the order of their ? markers
        private Hashtable m_updateParameters = new Hashtable();    // Text values of the update commands, in the order of their ? markers

        //
        // Database logins
        private string m_username = "";
        /// <summary>
        /// Used only when ReadCardConfig composes the connection string; Initialise stores both
        /// before it reads the configuration.
        /// </summary>
        private string m_password = "";

        //
        // Photo data
        private string m_photoFieldA = "";
        private string m_photoFieldB = "";
        private string m_photoFormat = "";
        /// <summary>
        /// Photo table and its key column; the owner prefix used for this table comes from the key
        /// table, not from a setting of its own.
        /// </summary>
        private string m_photoTable = "";
        private string m_photoKeyField = "";
        private bool m_allowPhotoUpdate = true;

        # endregion

        //
        // Constructor
        //
        public DB(string cardpath, bool tSQL)
        {
            // The path is handed to the OLE DB provider as its Data Source; nothing is opened
            // until Initialise.
            m_cardDB = cardpath;
            // True keeps the square-bracket identifier quoting in every statement; false strips
            // it.
            m_isTSql = tSQL;
        }

        /// <summary>
        /// Hidden so a DB can only be made with a card configuration path.
        /// </summary>
        private DB() {
        }

        //
        // Initialise the Data Library
        //
        /// <summary>
        /// Initialise the database parameters by reading the information from the 
        /// card configuration database.
        /// </summary>
        /// <returns>If successful true is returned, false otherwise.</returns>
        public bool Initialise(string username, string password, short keyFieldType) {
            // Any exception in the steps below, including those raised here on a false step
            // result, is swallowed by the empty catch so the caller only sees false; the failing
            // step has already shown its own message box.
            bool status = false;
            // Stored before ReadCardConfig runs, because it folds them into the ODBC connection
            // string.
            m_username = username;
            m_password = password;
            try {
                // Read the card configuration
                if (!ReadCardConfig()) {
                    throw new Exception("Cannot read the card configuration table");
                }
                // Read the field configuration
                if (!ReadFieldConfig()) {
                    throw new Exception("Cannot read the field configuration table");
                }
                //
                // Read the field relationships
                if (!ReadFieldRelationships()) {
                    throw new Exception("Cannot read the field relationships table");
                }
                // Build the SQL statements
                if (!BuildSelectSQLCommand()) {
                    throw new Exception("Failed to build the SQL select command");
                }
                // If the type of the key field is already known, ignore this call
                switch (keyFieldType) {
                    case 1: // Field is numeric
                        m_keyFieldNumeric = true;
                        break;
                    case 0: // Gield is a CHAR, OBJECT, or STRING
                        m_keyFieldNumeric = false;
                        break;
                    default:
                        // Determine the type of the key field used to id the record
                        if(! GetFieldTypes()) {
                            throw new Exception("Cannot read the field types");
                        }
                        break;
                }
                System.GC.Collect();
                status = true;
            } catch {
            }
            return status;
        }

        #region Card Database Access
        //
        /// <summary>
        /// Open the database connection
        /// </summary>
        /// <exception cref="Exception">Any exceptions are passed to the calling procedures.</exception>
        private void Open() {
            // Any connection already held is closed first, so Open replaces m_connection; helpers
            // that must share a caller's connection check m_connection for null instead of calling
            // Open.
            try {
                // Close any open connections
                Close();
                m_connection = new OdbcConnection(m_dsn);
                m_connection.Open();
            } catch (Exception ex) {
                // Leaves m_connection null after a failed open, so later null checks try to open
                // again, then rethrows to the caller's handler.
                m_connection = null;
                throw ex;
            }
        }

        /// <summary>
        /// Close the database connection
        /// </summary>
        private bool Close() {
            bool status = false;
            try {
                // Does nothing when no connection is held; the field is cleared so the
                // open-if-null pattern in other methods sees no connection.
                if (m_connection != null) {
                    m_connection.Close();
                    m_connection.Dispose();
                    m_connection = null;
                    System.GC.Collect();
                }
            } catch {
            }
            return status;
        }

        /// <summary>
        /// Double the single quotes of a text value placed inside an SQL string literal.
        /// </summary>
        private static string EscapeText(string value) {
            // Null passes through unchanged. Example: O'Neil becomes O''Neil, which stays a single
            // literal inside the surrounding quotes.
            if (value == null) {
                return value;
            }
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Pass the text values of a command built for a table as its parameters.
        /// </summary>
        private static void SetParameters(OdbcCommand command, object values) {
            // Cleared first because Save reuses one command for several tables. values is the
            // List<string> stored in m_insertParameters or m_updateParameters; ODBC binds ?
            // markers by position, so the list order must match the marker order, and the shared
            // name @value plays no part.
            command.Parameters.Clear();
            foreach (string value in (List<string>)values) {
                command.Parameters.Add("@value", OdbcType.NVarChar).Value = value;
            }
        }

        /// <summary>
        /// Format a numeric key value as an SQL number literal.
        /// </summary>
        private static string NumericText(string value) {
            // Parses with invariant rules and writes the number back out, so key text that is not
            // a number raises FormatException in the caller's handler. Examples: "0042" gives 42,
            // "1,234.50" gives 1234.50, and "12A" or an empty key throws.
            return decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Set the card number of the record identified by the key field value.
        /// </summary>
        public bool SetCardNumber(string keyFieldValue, int cardNumber) {
            bool status = false;
            try {
                string where = "";
                string sql = "";
                // The key column is matched on the master table without a table prefix; numeric
                // keys go through NumericText, and text keys are quoted with their quotes doubled.
                if (m_keyFieldNumeric) {
                    where = string.Format("[{0}] = {1}", m_keyField, NumericText(keyFieldValue));
                } else {
                    where = string.Format("[{0}] = '{1}'", m_keyField, EscapeText(keyFieldValue));
                }
                // Example: master CARDS, key CODE, value A'1, number 7 gives UPDATE [CARDS] SET
                // [PSYS_SERIAL] = 7 WHERE [CODE] = 'A''1'.
                sql = string.Format("UPDATE [{0}] SET [PSYS_SERIAL] = {1} WHERE {2}", m_masterTableName, cardNumber, where);
                // For non-T-SQL sources every bracket is removed from the finished text, leaving
                // CARDS, CODE and PSYS_SERIAL unquoted.
                if (!m_isTSql) {
                    sql = sql.Replace("[", "");
                    sql = sql.Replace("]", "");
                }
                // Opens only when no connection is held and closes only what it opened, so a
                // caller's open connection is reused and left open.
                bool closeConnection = false;
                if (m_connection == null) {
                    Open();
                    closeConnection = true;
                }
                // The adapter only holds the command; ExecuteNonQuery runs the UPDATE directly,
                // and the affected row count is not checked, so a key with no matching row still
                // returns true.
                OdbcDataAdapter adapter = new OdbcDataAdapter();
                adapter.UpdateCommand = new OdbcCommand();
                adapter.UpdateCommand.Connection = m_connection;
                adapter.UpdateCommand.CommandType = CommandType.Text;
                adapter.UpdateCommand.CommandText = sql;
                adapter.UpdateCommand.ExecuteNonQuery();
                status = true;
                adapter.Dispose();
                if (closeConnection) {
                    Close();
                }
            } catch (Exception ex) {
                DisplayException(ex);
            }
            return status;
        }

        /// <summary>
        /// Change the card number of a record to a new number.
        /// </summary>
        private bool RenumberCardNumber(int cardNumber, int newNumber) {
            // Used by Delete when deletion is off: moving a card to number 0 hides it from
            // GetNumberOfRecords, which counts only non-zero numbers.
            bool status = false;
            try {
                // Every row carrying cardNumber is changed. Example: RenumberCardNumber(12, 0)
                // gives UPDATE [CARDS] SET [PSYS_SERIAL] = 0 WHERE [PSYS_SERIAL] = 12.
                string sql = string.Format("UPDATE [{0}] SET [PSYS_SERIAL] = {1} WHERE [PSYS_SERIAL] = {2}", m_masterTableName, newNumber, cardNumber);
                if (!m_isTSql) {
                    sql = sql.Replace("[", "");
                    sql = sql.Replace("]", "");
                }
                bool closeConnection = false;
                if (m_connection == null) {
                    Open();
                    closeConnection = true;
                }
                OdbcDataAdapter adapter = new OdbcDataAdapter();
                adapter.UpdateCommand = new OdbcCommand();
                adapter.UpdateCommand.Connection = m_connection;
                adapter.UpdateCommand.CommandType = CommandType.Text;
                adapter.UpdateCommand.CommandText = sql;
                adapter.UpdateCommand.ExecuteNonQuery();
                status = true;
                adapter.Dispose();
                if (closeConnection) {
                    Close();
                }
            } catch (Exception ex) {
                DisplayException(ex);
            }
            return status;
        }

        /// <summary>
        /// Get the value of the key field of the current record.
        /// </summary>
        private string GetKeyFieldValue() {
            // Looks up the FIELDCONFIG entry for the key table and key field; returns an empty
            // string when no such entry exists or its value is null, and a database NULL loaded by
            // Read is DBNull, whose text is also empty.
            string keyValue = "";
            foreach (FieldValue field in m_fields) {
                if (field.m_table == m_keyTable && field.m_field == m_keyField) {
                    if (field.m_value == null) {
                        break;
                    }
                    keyValue = field.m_value.ToString();
                    break;
                }
            }
            return keyValue;
        }

        /// <summary>
        /// Save the current record. An existing record is updated, otherwise a new one is inserted.
        /// </summary>
        public bool Save(int recordNumber) {
            bool status = false;
            // When ALLOWDATABASEUPDATE is not TRUE, Save returns false without touching the
            // database.
            if (!m_allowDBUpdate) {
                return status;
            }
            try {
                // When the key field is the card number itself, the caller's recordNumber is the
                // key; otherwise the key comes from the current field values, so Read or SetField
                // must have set it before Save.
                string keyValue = recordNumber.ToString();
                if (m_keyField != "PSYS_SERIAL") {
                    keyValue = GetKeyFieldValue();
                }
                string where = "";
                string sql = "";
                // Numeric keys are written as literals; text keys use a ? marker bound below.
                // Example: master CARDS, key CODE, value AB1 gives [CARDS].[CODE] = ? with AB1
                // bound.
                if (m_keyFieldNumeric) {
                    where = string.Format("[{0}].[{1}] = {2}", m_masterTableName, m_keyField, NumericText(keyValue));
                } else {
                    where = string.Format("[{0}].[{1}] = ?", m_masterTableName, m_keyField);
                }
                // m_basicSelect already ends with WHERE followed by the join conditions, so the
                // key test is joined with AND when there are relationships and follows WHERE
                // directly when there are none.
                if (m_relationships.Count > 0) {
                    sql = string.Format("{0} AND {1} ", m_basicSelect, where);
                } else {
                    sql = string.Format("{0} {1} ", m_basicSelect, where);
                }
                if (!m_isTSql) {
                    sql = sql.Replace("[", "");
                    sql = sql.Replace("]", "");
                }
                // Open closes any connection already held, so Save works on a new connection and
                // closes it at the end.
                Open();
                OdbcDataAdapter adapter = new OdbcDataAdapter();
                new OdbcCommandBuilder(adapter);
                adapter.SelectCommand = new OdbcCommand();
                adapter.SelectCommand.Connection = m_connection;
                adapter.SelectCommand.CommandType = CommandType.Text;
                adapter.SelectCommand.CommandText = sql;
                if (!m_keyFieldNumeric) {
                    adapter.SelectCommand.Parameters.Add("@key", OdbcType.NVarChar).Value = keyValue;
                }
                DataSet dataSet = new DataSet();
                // The select only decides between update and insert: any row for the key means
                // update, none means insert.
                adapter.Fill(dataSet, m_keyTable);
                if (dataSet.Tables.Count > 0) {
                    if (dataSet.Tables[0].Rows.Count > 0) {
                        // The record exists, update it
                        adapter.SelectCommand.Dispose();
                        adapter.SelectCommand = null;
                        // The key is read again for the WHERE clauses of the other tables, which
                        // are matched on their foreign key columns rather than on the card number.
                        string currentKey = GetKeyFieldValue();
                        BuildUpdateSQLCommand(recordNumber, currentKey);
                        OdbcCommand command = m_connection.CreateCommand();
                        // All table updates share one ReadCommitted transaction, so a failure on
                        // any table also undoes the key table change.
                        OdbcTransaction transaction = m_connection.BeginTransaction(IsolationLevel.ReadCommitted);
                        // ADO.NET requires a command run on a connection with a pending local
                        // transaction to carry that transaction, so it is set before the first
                        // ExecuteNonQuery.
                        command.Transaction = transaction;
                        try {
                            IDictionaryEnumerator table = m_tables.GetEnumerator();
                            // The key table is always updated first
                            command.CommandType = CommandType.Text;
                            // The key table runs before the loop; the loop then runs each other
                            // table once, in Hashtable enumeration order, which need not match the
                            // order the fields were configured in.
                            command.CommandText = m_updateCommands[m_keyTable].ToString();
                            SetParameters(command, m_updateParameters[m_keyTable]);
                            command.Connection = m_connection;
                            command.ExecuteNonQuery();
                            if (m_tables.Count > 1) {
                                while (table.MoveNext()) {
                                    if (table.Key.ToString() != m_keyTable) {
                                        command.CommandType = CommandType.Text;
                                        command.CommandText = m_updateCommands[table.Key.ToString()].ToString();
                                        SetParameters(command, m_updateParameters[table.Key.ToString()]);
                                        command.Transaction = transaction;
                                        command.ExecuteNonQuery();
                                    }
                                }
                            }
                            transaction.Commit();
                            status = true;
                        } catch (Exception ex) {
                            // Undoes every table and shows the text of the command that failed;
                            // status stays false and the connection is still closed below.
                            transaction.Rollback();
                            MessageBox.Show(string.Format("Failed to save the record: {0} : {1}", ex.Message, command.CommandText), "Database error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                        command.Dispose();
                    } else {
                        // The record is new, insert it
                        adapter.SelectCommand.Dispose();
                        adapter.SelectCommand = null;
                        // The insert writes recordNumber as the key table's PSYS_SERIAL, so it
                        // must be the number the new card is to get.
                        BuildInsertSQLCommand(recordNumber);
                        OdbcCommand command = m_connection.CreateCommand();
                        OdbcTransaction transaction = m_connection.BeginTransaction(IsolationLevel.ReadCommitted);
                        command.Transaction = transaction;
                        try {
                            IDictionaryEnumerator table = m_tables.GetEnumerator();
                            // The key table is always inserted first
                            command.CommandType = CommandType.Text;
                            command.CommandText = m_insertCommands[m_keyTable].ToString();
                            // Binds the parameter list built for the same table, in the order of
                            // its ? markers.
                            SetParameters(command, m_insertParameters[m_keyTable]);
                            command.Connection = m_connection;
                            command.ExecuteNonQuery();
                            if (m_tables.Count > 1) {
                                while (table.MoveNext()) {
                                    if (table.Key.ToString() != m_keyTable) {
                                        command.CommandType = CommandType.Text;
                                        command.CommandText = m_insertCommands[table.Key.ToString()].ToString();
                                        SetParameters(command, m_insertParameters[table.Key.ToString()]);
                                        command.ExecuteNonQuery();
                                    }
                                }
                            }
                            transaction.Commit();
                            status = true;
                        } catch (Exception ex) {
                            transaction.Rollback();
                            MessageBox.Show(string.Format("Failed to save the record: {0} : {1}", ex.Message, command.CommandText), "Database error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                        command.Dispose();
                    }
                }
                adapter.Dispose();
                // Reached only when no exception escaped above; otherwise the connection stays
                // open until the next Open closes it.
                Close();
            } catch (Exception ex) {
                DisplayException(ex);
            }
            return status;
        }

        /// <summary>
        /// Read the record with the given card number into the field values.
        /// </summary>
        public bool Read(int recordNumber) {
            bool status = false;
            try {
                // Clears all values first, so a failed or empty read leaves every field null.
                New();
                // Card number 0 reads with no card filter and takes the first row the database
                // returns; any other number selects that card, e.g. Read(15) adds
                // [CARDS].[PSYS_SERIAL] = 15.
                string where = "1 = 1";
                string sql = "";
                if (recordNumber != 0) {
                    where = string.Format("[{0}].[PSYS_SERIAL] = {1}", m_masterTableName, recordNumber);
                }
                if (m_relationships.Count > 0) {
                    sql = string.Format("{0} AND {1} ", m_basicSelect, where);
                } else {
                    sql = string.Format("{0} {1} ", m_basicSelect, where);
                }
                if (!m_isTSql) {
                    sql = sql.Replace("[", "");
                    sql = sql.Replace("]", "");
                }
                // Open closes any connection held before, and Close below ends this one once the
                // row is copied.
                Open();
                OdbcDataAdapter adapter = new OdbcDataAdapter();
                new OdbcCommandBuilder(adapter);
                adapter.SelectCommand = new OdbcCommand();
                adapter.SelectCommand.Connection = m_connection;
                adapter.SelectCommand.CommandType = CommandType.Text;
                adapter.SelectCommand.CommandText = sql;
                DataSet dataSet = new DataSet();
                adapter.Fill(dataSet);
                if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0) {
                    DataRow row = dataSet.Tables[0].Rows[0];
                    // Columns come back in the order BuildSelectSQLCommand listed the fields, so
                    // column n belongs to m_fields[n]; the extra PSYS_SERIAL column, appended when
                    // no field maps it, lies past the end of m_fields and is skipped by the count
                    // check.
                    for (int column = 0; column < row.Table.Columns.Count; column++) {
                        if (m_fields.Count > column) {
                            m_fields[column].m_value = row[column];
                            // The column type replaces any type set by GetFieldTypes or SetField
                            // and decides how Save formats the value.
                            m_fields[column].m_type = row.Table.Columns[column].DataType;
                        }
                    }
                    // The unboxing cast needs the column to come back as a 32-bit integer; any
                    // other type throws, which is reported and returns false after the fields have
                    // already been filled.
                    m_recordNumber = (int)row["PSYS_SERIAL"];
                    status = true;
                }
                adapter.Dispose();
                Close();
            } catch (Exception ex) {
                DisplayException(ex);
            }
            return status;
        }

        /// <summary>
        /// Delete the record with the given card number. If deletion is not allowed the
        /// card number of the record is reset to zero instead.
        /// </summary>
        public bool Delete(int recordNumber) {
            bool status = false;
            // With deletion disabled the record is kept and its card number set to 0, which
            // GetNumberOfRecords then leaves out.
            if (!m_allowDBDelete) {
                status = RenumberCardNumber(recordNumber, 0);
            } else {
                try {
                    // Removes rows from the master table only. Example: Delete(12) gives DELETE
                    // FROM [CARDS] WHERE [PSYS_SERIAL] = 12.
                    string sql = string.Format("DELETE FROM [{0}] WHERE [PSYS_SERIAL] = {1}", m_masterTableName, recordNumber);
                    if (!m_isTSql) {
                        sql = sql.Replace("[", "");
                        sql = sql.Replace("]", "");
                    }
                    Open();
                    OdbcCommand command = new OdbcCommand();
                    command.CommandType = CommandType.Text;
                    command.CommandText = sql;
                    command.Connection = m_connection;
                    // True only when at least one row had the card number.
                    if (command.ExecuteNonQuery() > 0) {
                        status = true;
                    }
                    Close();
                } catch (Exception ex) {
                    DisplayException(ex);
                }
            }
            return status;
        }

        /// <summary>
        /// Count the records of the key table whose card number compares to the given one.
        /// </summary>
        private int CountRecords(string comparison, int cardNumber) {
            // comparison goes straight into the SQL and must be an operator such as <> or >; the
            // card number is bound as an integer parameter. A failure is reported and counted as
            // 0.
            int count = 0;
            try {
                // Example: CountRecords(">", 15) counts the master table rows with PSYS_SERIAL >
                // 15, the 15 supplied through the ? marker.
                string sql = string.Format("SELECT COUNT(*) FROM [{0}] WHERE [PSYS_SERIAL] {1} ?", m_masterTableName, comparison);
                if (!m_isTSql) {
                    sql = sql.Replace("[", "");
                    sql = sql.Replace("]", "");
                }
                bool closeConnection = false;
                if (m_connection == null) {
                    Open();
                    closeConnection = true;
                }
                OdbcCommand command = new OdbcCommand();
                command.Connection = m_connection;
                command.CommandType = CommandType.Text;
                command.CommandText = sql;
                command.Parameters.Add("@serial", OdbcType.Int).Value = cardNumber;
                count = Convert.ToInt32(command.ExecuteScalar());
                command.Dispose();
                if (closeConnection) {
                    Close();
                }
            } catch (Exception ex) {
                DisplayException(ex);
            }
            return count;
        }

        /// <summary>
        /// Get the number of records, leaving out those whose card number is 0.
        /// </summary>
        public int GetNumberOfRecords() {
            // Counts every card except those numbered 0, which is the number Delete gives records
            // it may not remove.
            return CountRecords("<>", 0);
        }

        /// <summary>
        /// True when no record has a card number above that of the record last read.
        /// </summary>
        public bool IsEOF() {
            // Example: after Read(15), IsEOF is true when no card number above 15 exists; because
            // a failed count returns 0, a database error also gives true.
            return CountRecords(">", m_recordNumber) == 0;
        }

        /// <summary>
        /// Check whether a record with the given key field value exists.
        /// </summary>
        private bool Exists(string keyFieldValue) {
            // Runs on the master table, then compares the first row's key with the given text; the
            // string cast needs the column to come back as text, and any other type throws into
            // the handler and gives false.
            bool status = false;
            try {
                string where = "";
                if (m_keyFieldNumeric) {
                    where = string.Format("[{0}] = {1}", m_keyField, NumericText(keyFieldValue));
                } else {
                    where = string.Format("[{0}] = '{1}'", m_keyField, EscapeText(keyFieldValue));
                }
                string sql = string.Format("SELECT [{0}] FROM [{1}] WHERE {2} ", m_keyField, m_masterTableName, where);
                if (!m_isTSql) {
                    sql = sql.Replace("[", "");
                    sql = sql.Replace("]", "");
                }
                bool closeConnection = false;
                if (m_connection == null) {
                    Open();
                    closeConnection = true;
                }
                OdbcDataAdapter adapter = new OdbcDataAdapter();
                adapter.SelectCommand = new OdbcCommand();
                adapter.SelectCommand.Connection = m_connection;
                adapter.SelectCommand.CommandType = CommandType.Text;
                adapter.SelectCommand.CommandText = sql;
                DataSet dataSet = new DataSet();
                adapter.Fill(dataSet);
                if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0) {
                    status = (string)dataSet.Tables[0].Rows[0][m_keyField] == keyFieldValue;
                }
                adapter.Dispose();
                if (closeConnection) {
                    Close();
                }
            } catch (Exception ex) {
                DisplayException(ex);
            }
            return status;
        }

        /// <summary>
        /// Read the card settings from the CARDCONFIG table of the card configuration database.
        /// </summary>
        private bool ReadCardConfig() {
            // Uses its own OLE DB connection to the card configuration file, opened and closed
            // here and never stored in m_connection.
            bool status = false;
            try {
                string connectionString = string.Format("Provider=Microsoft.Jet.OLEDB.4.0; Data Source={0};", m_cardDB);
                OleDbConnection connection = new OleDbConnection(connectionString);
                connection.Open();
                OleDbDataAdapter adapter = new OleDbDataAdapter();
                adapter.SelectCommand = new OleDbCommand();
                adapter.SelectCommand.Connection = connection;
                adapter.SelectCommand.CommandType = CommandType.Text;
                adapter.SelectCommand.CommandText = "SELECT [CONFIGFIELD], [CONFIGVALUE] FROM [CARDCONFIG]";
                DataSet dataSet = new DataSet();
                adapter.Fill(dataSet);
                // An empty CARDCONFIG table returns false, which makes Initialise fail.
                if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0) {
                    for (int row = 0; row < dataSet.Tables[0].Rows.Count; row++) {
                        string configField = dataSet.Tables[0].Rows[row]["CONFIGFIELD"].ToString();
                        string configValue = dataSet.Tables[0].Rows[row]["CONFIGVALUE"].ToString();
                        // Setting names match in any case; unknown names are ignored, and a
                        // setting listed twice keeps its last value.
                        switch (configField.ToUpper()) {
                            case "SOURCEDBQ":
                                // With a username the DSN entry becomes, for example,
                                // DSN=Cards;Uid=u;Pwd=p; without one only DSN=Cards is used.
                                if (m_username.Length > 0) {
                                    m_dsn = string.Format("DSN={0};Uid={1};Pwd={2};", configValue, m_username, m_password);
                                } else {
                                    m_dsn = string.Format("DSN={0}", configValue);
                                }
                                break;
                            case "KEYTABLENAME":
                                m_keyTable = configValue;
                                break;
                            case "TABLEKEY":
                                m_keyField = configValue;
                                break;
                            case "PHOTOTABLE":
                                m_photoTable = configValue;
                                break;
                            case "PHOTOAFIELD":
                                m_photoFieldA = configValue;
                                break;
                            case "PHOTOBFIELD":
                                m_photoFieldB = configValue;
                                break;
                            case "PHOTOKEYFIELD":
                                m_photoKeyField = configValue;
                                break;
                            case "PHOTOFORMAT":
                                m_photoFormat = configValue;
                                break;
                            case "ALLOWPHOTOUPDATE":
                                // Boolean settings are true only for the text TRUE in any case;
                                // Yes or 1 read as false.
                                m_allowPhotoUpdate = configValue.ToUpper() == "TRUE";
                                break;
                            case "ALLOWDATABASEUPDATE":
                                m_allowDBUpdate = configValue.ToUpper() == "TRUE";
                                break;
                            case "ALLOWSQLRECORDDELETION":
                                m_allowDBDelete = configValue.ToUpper() == "TRUE";
                                break;
                            case "PHOTOINDB":
                                m_photoInDb = configValue.ToUpper() == "TRUE";
                                break;
                            case "REQUIRESLOGON":
                                m_requiresLogin = configValue.ToUpper() == "TRUE";
                                break;
                            default:
                                break;
                        }
                    }
                    status = true;
                }
                adapter.Dispose();
                connection.Close();
                connection.Dispose();
            } catch (Exception ex) {
                DisplayException(ex);
            }
            return status;
        }

        /// <summary>
        /// Read the field mappings from the FIELDCONFIG table of the card configuration database.
        /// </summary>
        private bool ReadFieldConfig() {
            bool status = false;
            try {
                // Cleared first, so calling Initialise again does not duplicate fields.
                m_fields.Clear();
                string connectionString = string.Format("Provider=Microsoft.Jet.OLEDB.4.0; Data Source={0};", m_cardDB);
                OleDbConnection connection = new OleDbConnection(connectionString);
                connection.Open();
                OleDbDataAdapter adapter = new OleDbDataAdapter();
                adapter.SelectCommand = new OleDbCommand();
                adapter.SelectCommand.Connection = connection;
                adapter.SelectCommand.CommandType = CommandType.Text;
                adapter.SelectCommand.CommandText = "SELECT [FIELDINDEX], [OWNER], [TABLE], [TABLEFIELD], [CONFIGFIELD] FROM [FIELDCONFIG]";
                DataSet dataSet = new DataSet();
                adapter.Fill(dataSet);
                if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0) {
                    for (int row = 0; row < dataSet.Tables[0].Rows.Count; row++) {
                        FieldValue field = new FieldValue();
                        // The public field name is USERINFO plus FIELDINDEX: FIELDINDEX 3 gives
                        // USERINFO3, which the getters and setters match after upper-casing their
                        // argument.
                        field.m_userfield = string.Format("USERINFO{0}", dataSet.Tables[0].Rows[row]["FIELDINDEX"].ToString());
                        // A NULL OWNER comes back as DBNull, whose text is empty, so it yields an
                        // empty owner as well.
                        if (dataSet.Tables[0].Rows[row]["OWNER"] != null) {
                            field.m_owner = dataSet.Tables[0].Rows[row]["OWNER"].ToString();
                        } else {
                            field.m_owner = "";
                        }
                        field.m_table = dataSet.Tables[0].Rows[row]["TABLE"].ToString();
                        field.m_field = dataSet.Tables[0].Rows[row]["TABLEFIELD"].ToString();
                        field.m_fieldDirty = false;
                        field.m_value = null;
                        m_fields.Add(field);
                        // Depends on ReadCardConfig having set m_keyTable; each key-table field
                        // rewrites the master name, so the owner of the last one read is kept.
                        if (field.m_table == m_keyTable) {
                            m_keyTableOwner = field.m_owner;
                            if (m_keyTableOwner.Length > 0) {
                                m_masterTableName = string.Format("{0}.{1}", m_keyTableOwner, m_keyTable);
                            } else {
                                m_masterTableName = m_keyTable;
                            }
                        }
                    }
                    status = true;
                }
                adapter.Dispose();
                connection.Close();
                connection.Dispose();
                // An empty FIELDCONFIG table still returns true, leaving no fields to select.
                status = true;
            } catch (Exception ex) {
                DisplayException(ex);
            }
            return status;
        }

        /// <summary>
        /// Read the table relationships from the FIELDRELATIONSHIPS table of the card configuration database.
        /// </summary>
        private bool ReadFieldRelationships() {
            bool status = false;
            try {
                // Cleared first, so calling Initialise again does not duplicate joins.
                m_relationships.Clear();
                string connectionString = string.Format("Provider=Microsoft.Jet.OLEDB.4.0; Data Source={0};", m_cardDB);
                OleDbConnection connection = new OleDbConnection(connectionString);
                connection.Open();
                OleDbDataAdapter adapter = new OleDbDataAdapter();
                adapter.SelectCommand = new OleDbCommand();
                adapter.SelectCommand.Connection = connection;
                adapter.SelectCommand.CommandType = CommandType.Text;
                adapter.SelectCommand.CommandText = "SELECT [FOREIGNKEYFIELD], [KEYFIELD], [FIELD], [TABLE], [USERFIELD] FROM [FIELDRELATIONSHIPS]";
                DataSet dataSet = new DataSet();
                adapter.Fill(dataSet);
                if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0) {
                    for (int row = 0; row < dataSet.Tables[0].Rows.Count; row++) {
                        FieldsRelationships relationship = new FieldsRelationships();
                        // KEYFIELD names a column of the master table and FOREIGNKEYFIELD the
                        // matching column of TABLE; BuildSelectSQLCommand joins them, and
                        // BuildUpdateSQLCommand uses the foreign key to find rows of TABLE.
                        relationship.m_foreignKeyField = dataSet.Tables[0].Rows[row]["FOREIGNKEYFIELD"].ToString();
                        relationship.m_keyField = dataSet.Tables[0].Rows[row]["KEYFIELD"].ToString();
                        relationship.m_table = dataSet.Tables[0].Rows[row]["TABLE"].ToString();
                        relationship.m_field = dataSet.Tables[0].Rows[row]["FIELD"].ToString();
                        relationship.m_userfield = dataSet.Tables[0].Rows[row]["USERFIELD"].ToString();
                        m_relationships.Add(relationship);
                    }
                    status = true;
                }
                adapter.Dispose();
                connection.Close();
                connection.Dispose();
                // No relationships is a valid result: the select then has nothing after its WHERE,
                // and Read and Save add their condition without AND.
                status = true;
            } catch (Exception ex) {
                DisplayException(ex);
            }
            return status;
        }

        /// <summary>
        /// Build the basic select statement over all the tables and their relationships.
        /// </summary>
        private bool BuildSelectSQLCommand() {
            bool status = false;
            m_basicSelect = "";
            try {
                StringBuilder sql = new StringBuilder("SELECT ");
                m_tables.Clear();
                bool hasSerial = false;
                bool first = false;
                // Each configured field becomes one select column in m_fields order, which is the
                // order Read relies on; a field with an owner is written owner.table.field.
                for (int index = 0; index < m_fields.Count; index++) {
                    if (m_fields[index].m_field == "PSYS_SERIAL" && m_keyTable == m_fields[index].m_table) {
                        hasSerial = true;
                    }
                    if (!first) {
                        first = true;
                    } else {
                        sql.Append(", ");
                    }
                    if (m_fields[index].m_owner.Length > 0) {
                        sql.AppendFormat("[{0}].[{1}].[{2}]", m_fields[index].m_owner, m_fields[index].m_table, m_fields[index].m_field);
                    } else {
                        sql.AppendFormat("[{0}].[{1}]", m_fields[index].m_table, m_fields[index].m_field);
                    }
                    // Records each table once, keeping the owner of the first field seen for it;
                    // this map drives the FROM list, GetFieldTypes and the per-table save
                    // statements.
                    if (!m_tables.ContainsKey(m_fields[index].m_table)) {
                        m_tables[m_fields[index].m_table] = m_fields[index].m_owner;
                    }
                }
                //
                // The card number is always selected
                if (!hasSerial) {
                    // Added after the mapped fields so Read can find PSYS_SERIAL by name even when
                    // no field maps it; this column has no m_fields entry.
                    if (sql.Length > 0) {
                        sql.AppendFormat(", [{0}].[PSYS_SERIAL]", m_masterTableName);
                    } else {
                        sql.AppendFormat("[{0}].[PSYS_SERIAL]", m_masterTableName);
                    }
                }
                sql.Append(" FROM ");
                IDictionaryEnumerator table = m_tables.GetEnumerator();
                first = false;
                // Tables are listed with commas and linked only by the WHERE conditions below, in
                // Hashtable enumeration order.
                while (table.MoveNext()) {
                    if (first) {
                        sql.Append(", ");
                    }
                    first = true;
                    if (table.Value.ToString() == "") {
                        sql.AppendFormat("[{0}]", table.Key);
                    } else {
                        sql.AppendFormat("[{0}].[{1}]", table.Value, table.Key);
                    }
                }
                // WHERE is written even with no relationships, so the text can end in WHERE.
                // Example: fields CARDS.NAME and EXTRA.TITLE with relationship ID to EXTRA.CARDID
                // gives SELECT [CARDS].[NAME], [EXTRA].[TITLE], [CARDS].[PSYS_SERIAL] FROM
                // [CARDS], [EXTRA] WHERE [CARDS].[ID] = [EXTRA].[CARDID], the FROM order following
                // the Hashtable.
                sql.Append(" WHERE ");
                string separator = "";
                foreach (FieldsRelationships relationship in m_relationships) {
                    if (separator.Length > 0) {
                        sql.Append(separator);
                    }
                    sql.AppendFormat("[{0}].[{1}] = [{2}].[{3}]", m_masterTableName, relationship.m_keyField, relationship.m_table, relationship.m_foreignKeyField);
                    separator = " AND ";
                }
                m_basicSelect = sql.ToString();
                // Stripped once here, so callers stripping their finished text find no brackets
                // left in this part.
                if (!m_isTSql) {
                    m_basicSelect = m_basicSelect.Replace("[", "");
                    m_basicSelect = m_basicSelect.Replace("]", "");
                }
                status = true;
            } catch (Exception ex) {
                DisplayException(ex);
            }
            return status;
        }

        /// <summary>
        /// Build an update statement for each table of the record.
        /// </summary>
        private bool BuildUpdateSQLCommand(int recordNumber, string keyValue) {
            bool status = false;
            // Both maps are rebuilt on each call, so no statement from an earlier save survives.
            m_updateCommands.Clear();
            m_updateParameters.Clear();
            try {
                IDictionaryEnumerator table = m_tables.GetEnumerator();
                while (table.MoveNext()) {
                    StringBuilder sql = new StringBuilder("UPDATE ");
                    string tableName = "";
                    if (table.Value.ToString() == "") {
                        tableName = string.Format("[{0}]", table.Key);
                    } else {
                        tableName = string.Format("[{0}].[{1}]", table.Value, table.Key);
                    }
                    sql.AppendFormat("{0} SET ", tableName);
                    List<string> parameters = new List<string>();
                    bool hasField = false;
                    // The key table's statement starts by setting PSYS_SERIAL to recordNumber, so
                    // the card number is rewritten on every update of that table.
                    if (table.Key.ToString() == m_keyTable) {
                        sql.Append(string.Format("{0}.[PSYS_SERIAL] = {1}", tableName, recordNumber));
                        hasField = true;
                    }
                    foreach (FieldValue field in m_fields) {
                        // Fields mapped to PSYS_SERIAL are skipped, since the card number comes
                        // from recordNumber.
                        if (field.m_table == table.Key.ToString() && field.m_field.ToUpper() != "PSYS_SERIAL") {
                            string assignment = "";
                            // A null or DBNull value adds no assignment, so unset fields keep
                            // their stored value; other values start from their invariant text,
                            // e.g. 3.5 as 3.5, and types not listed below keep it.
                            if (field.m_value != null && !(field.m_value is DBNull)) {
                                assignment = string.Format("{0}.[{1}] = {2}", tableName, field.m_field, Convert.ToString(field.m_value, CultureInfo.InvariantCulture));
                                if (field.m_type != null) {
                                    switch (field.m_type.FullName.ToLower()) {
                                        case "system.char":
                                        case "system.object":
                                        case "system.string":
                                            // Empty text is stored as NULL; other text is bound.
                                            // Example: NAME = Ann gives [CARDS].[NAME] = ? with
                                            // Ann added to the list.
                                            if (field.m_value.ToString().Length == 0) {
                                                assignment = string.Format("{0}.[{1}] = NULL", tableName, field.m_field);
                                            } else {
                                                assignment = string.Format("{0}.[{1}] = ?", tableName, field.m_field);
                                                parameters.Add(field.m_value.ToString());
                                            }
                                            break;
                                        case "system.boolean":
                                        case "system.bool":
                                            // Booleans become 1 or 0.
                                            if ((bool)field.m_value) {
                                                assignment = string.Format("{0}.[{1}] = 1", tableName, field.m_field);
                                            } else {
                                                assignment = string.Format("{0}.[{1}] = 0", tableName, field.m_field);
                                            }
                                            break;
                                        case "system.datetime":
                                        case "system.date":
                                            // Dates become quoted literals with a four-digit year
                                            // and two-digit month, day, hour, minute and second,
                                            // separated by - and :.
                                            DateTime date = (DateTime)field.m_value;
                                            assignment = string.Format("{0}.[{1}] = '{2}-{3}-{4} {5}:{6}:{7}'", tableName, field.m_field, date.Year.ToString("0000"), date.Month.ToString("00"), date.Day.ToString("00"), date.Hour.ToString("00"), date.Minute.ToString("00"), date.Second.ToString("00"));
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }
                            if (assignment.Length > 0) {
                                if (!hasField) {
                                    hasField = true;
                                } else {
                                    sql.Append(", ");
                                }
                                sql.Append(assignment);
                            }
                        }
                    }
                    string where = "";
                    // A single-table record is matched by card number. Example: table CARDS, card
                    // 42, NAME = Ann gives UPDATE [CARDS] SET [CARDS].[PSYS_SERIAL] = 42,
                    // [CARDS].[NAME] = ? WHERE [CARDS].[PSYS_SERIAL] = 42 with Ann bound.
                    if (m_tables.Count == 1) {
                        where = string.Format("[PSYS_SERIAL] = {0}", recordNumber);
                    } else {
                        // With several tables, each is matched on the foreign key column from its
                        // relationship row, or on the key field itself when it has no such row.
                        string foreignKey = m_keyField;
                        foreach (FieldsRelationships relationship in m_relationships) {
                            if (relationship.m_table == table.Key.ToString()) {
                                foreignKey = relationship.m_foreignKeyField;
                                break;
                            }
                        }
                        if (m_keyFieldNumeric) {
                            where = string.Format("[{0}] = {1}", foreignKey, NumericText(keyValue));
                        } else {
                            where = string.Format("[{0}] = ?", foreignKey);
                            // Added after the SET values, so it lines up with the last ? marker.
                            parameters.Add(keyValue);
                        }
                    }
                    // The table name prefixes the condition, e.g. WHERE [EXTRA].[CARDID] = 17 for
                    // a numeric key 17.
                    sql.AppendFormat(" WHERE {0}.{1}", tableName, where);
                    if (!m_isTSql) {
                        sql.Replace("[", "");
                        sql.Replace("]", "");
                    }
                    m_updateCommands[table.Key] = sql.ToString();
                    m_updateParameters[table.Key] = parameters;
                }
                status = true;
            } catch (Exception ex) {
                DisplayException(ex);
            }
            return status;
        }

        /// <summary>
        /// Build an insert statement for each table of the record.
        /// </summary>
        private bool BuildInsertSQLCommand(int recordNumber) {
            bool status = false;
            m_insertCommands.Clear();
            m_insertParameters.Clear();
            try {
                // One statement per table in m_tables, each with its own parameter list.
                IDictionaryEnumerator table = m_tables.GetEnumerator();
                while (table.MoveNext()) {
                    StringBuilder sql = new StringBuilder("INSERT INTO ");
                    string tableName = "";
                    if (table.Value.ToString() == "") {
                        tableName = string.Format("[{0}]", table.Key);
                    } else {
                        tableName = string.Format("[{0}].[{1}]", table.Value, table.Key);
                    }
                    sql.AppendFormat("{0} ( ", tableName);
                    List<string> parameters = new List<string>();
                    //
                    // Field names
                    bool hasField = false;
                    // The key table's column list starts with PSYS_SERIAL, matching the
                    // recordNumber placed first in the values below.
                    if (table.Key.ToString() == m_keyTable) {
                        sql.Append("[PSYS_SERIAL]");
                        hasField = true;
                    }
                    // Every field of the table is listed whether it has a value or not, so the
                    // values loop must give one entry per field in the same order.
                    foreach (FieldValue field in m_fields) {
                        if (field.m_table == table.Key.ToString() && field.m_field.ToUpper() != "PSYS_SERIAL") {
                            if (!hasField) {
                                hasField = true;
                            } else {
                                sql.Append(", ");
                            }
                            sql.AppendFormat("[{0}]", field.m_field);
                        }
                    }
                    //
                    // Field values
                    sql.Append(") VALUES (");
                    // hasField is reset because the column loop left it set; for the key table it
                    // stays true, since the card number is already the first value.
                    if (table.Key.ToString() == m_keyTable) {
                        sql.AppendFormat("{0}", recordNumber);
                        hasField = true;
                    } else {
                        hasField = false;
                    }
                    foreach (FieldValue field in m_fields) {
                        if (field.m_table == table.Key.ToString() && field.m_field.ToUpper() != "PSYS_SERIAL") {
                            if (!hasField) {
                                hasField = true;
                            } else {
                                sql.Append(", ");
                            }
                            // Unset or DBNull values insert NULL; numbers and other unlisted types
                            // use their invariant text.
                            string value = "NULL";
                            if (field.m_value != null && !(field.m_value is DBNull)) {
                                value = Convert.ToString(field.m_value, CultureInfo.InvariantCulture);
                                if (field.m_type != null) {
                                    switch (field.m_type.FullName.ToLower()) {
                                        case "system.boolean":
                                        case "system.bool":
                                            if ((bool)field.m_value) {
                                                value = "1";
                                            } else {
                                                value = "0";
                                            }
                                            break;
                                        case "system.char":
                                        case "system.object":
                                        case "system.string":
                                            // Text is bound in every case, so empty text is
                                            // inserted as empty text, while the update writes NULL
                                            // for it.
                                            value = "?";
                                            parameters.Add(field.m_value.ToString());
                                            break;
                                        case "system.date":
                                            DateTime date = (DateTime)field.m_value;
                                            value = string.Format("'{0}-{1}-{2} 00:00:00'", date.Year.ToString("0000"), date.Month.ToString("00"), date.Day.ToString("00"));
                                            break;
                                        case "system.datetime":
                                            DateTime dateTime = (DateTime)field.m_value;
                                            value = string.Format("'{0}-{1}-{2} {3}:{4}:{5}'", dateTime.Year.ToString("0000"), dateTime.Month.ToString("00"), dateTime.Day.ToString("00"), dateTime.Hour.ToString("00"), dateTime.Minute.ToString("00"), dateTime.Second.ToString("00"));
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }
                            sql.Append(value);
                        }
                    }
                    // Example for table CARDS, card 42, NAME = Ann: INSERT INTO [CARDS] (
                    // [PSYS_SERIAL], [NAME]) VALUES (42, ?) with Ann bound.
                    sql.Append(")");
                    if (!m_isTSql) {
                        sql.Replace("[", "");
                        sql.Replace("]", "");
                    }
                    m_insertCommands[table.Key] = sql.ToString();
                    m_insertParameters[table.Key] = parameters;
                }
                status = true;
            } catch (Exception ex) {
                DisplayException(ex);
            }
            return status;
        }

        /// <summary>
        /// Read the data types of the fields from the schema of the product database.
        /// </summary>
        private bool GetFieldTypes() {
            bool status = false;
            try {
                bool closeConnection = false;
                // Reuses an open connection, otherwise opens one just for the schema reads and
                // closes it afterwards.
                if (m_connection == null) {
                    Open();
                    closeConnection = true;
                }
                IDictionaryEnumerator table = m_tables.GetEnumerator();
                while (table.MoveNext()) {
                    string sql = "";
                    if (table.Value.ToString() == "") {
                        // SELECT * serves only FillSchema, which reads column metadata without
                        // loading rows.
                        sql = string.Format("SELECT * FROM [{0}]", table.Key);
                    } else {
                        sql = string.Format("SELECT * FROM [{0}].[{1}]", table.Value, table.Key);
                    }
                    if (!m_isTSql) {
                        sql = sql.Replace("[", "");
                        sql = sql.Replace("]", "");
                    }
                    OdbcDataAdapter adapter = new OdbcDataAdapter(sql, m_connection);
                    DataTable schema = new DataTable();
                    adapter.FillSchema(schema, SchemaType.Mapped);
                    // Each field takes the type of the column named by its TABLEFIELD in its own
                    // table.
                    foreach (FieldValue field in m_fields) {
                        if (field.m_table == table.Key.ToString()) {
                            try {
                                DataColumn column = schema.Columns[field.m_field];
                                field.m_type = column.DataType;
                                // Only the configured key field decides m_keyFieldNumeric: text,
                                // object and date types make it non-numeric, and any other type,
                                // such as Int32 or Decimal, numeric.
                                if (field.m_table == m_keyTable && field.m_field == m_keyField) {
                                    switch (column.DataType.FullName.ToLower()) {
                                        case "system.char":
                                        case "system.object":
                                        case "system.string":
                                        case "system.date":
                                        case "system.datetime":
                                            m_keyFieldNumeric = false;
                                            break;
                                        default:
                                            m_keyFieldNumeric = true;
                                            break;
                                    }
                                }
                            } catch {
                                // Fields missing from the table keep their type
                            }
                        }
                    }
                    adapter.Dispose();
                }
                if (closeConnection) {
                    Close();
                }
                status = true;
            } catch (Exception ex) {
                DisplayException(ex);
            }
            return status;
        }

        #endregion

        #region Photo Access

        /// <summary>
        /// Replace the photo of an existing photo record.
        /// </summary>
        private bool UpdatePhoto(string keyFieldValue, string photoField, byte[] content) {
            // Updates only after a select finds the row and its key reads back as the same text,
            // so a missing row returns false without an update.
            bool status = false;
            try {
                string where = "";
                string sql = "";
                if (m_keyFieldNumeric) {
                    where = string.Format("[{0}] = {1}", m_photoKeyField, NumericText(keyFieldValue));
                } else {
                    where = string.Format("[{0}] = '{1}'", m_photoKeyField, EscapeText(keyFieldValue));
                }
                // The photo table takes the key table's owner as its prefix.
                if (m_keyTableOwner.Length > 0) {
                    sql = string.Format("SELECT [{0}], [{1}] FROM [{2}].[{3}] WHERE {4} ", m_photoKeyField, photoField, m_keyTableOwner, m_photoTable, where);
                } else {
                    sql = string.Format("SELECT [{0}], [{1}] FROM [{2}] WHERE {3} ", m_photoKeyField, photoField, m_photoTable, where);
                }
                if (!m_isTSql) {
                    sql = sql.Replace("[", "");
                    sql = sql.Replace("]", "");
                }
                bool closeConnection = false;
                if (m_connection == null) {
                    Open();
                    closeConnection = true;
                }
                OdbcDataAdapter adapter = new OdbcDataAdapter();
                new OdbcCommandBuilder(adapter);
                adapter.SelectCommand = new OdbcCommand();
                adapter.SelectCommand.Connection = m_connection;
                adapter.SelectCommand.CommandType = CommandType.Text;
                adapter.SelectCommand.CommandText = sql;
                DataSet dataSet = new DataSet();
                adapter.Fill(dataSet);
                if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0) {
                    // The match is textual: a stored key 7 reads back as 7, so a caller passing 07
                    // gets false.
                    status = dataSet.Tables[0].Rows[0][m_photoKeyField].ToString() == keyFieldValue;
                    if (status) {
                        adapter.UpdateCommand = new OdbcCommand();
                        adapter.UpdateCommand.Connection = m_connection;
                        adapter.UpdateCommand.CommandType = CommandType.Text;
                        if (m_keyTableOwner.Length > 0) {
                            // The WHERE condition is reused as the first SET item, giving the key
                            // its current value, followed by the photo column bound to the bytes.
                            sql = string.Format("UPDATE [{0}].[{1}] SET {2}, [{3}] = ? WHERE {4} ", m_keyTableOwner, m_photoTable, where, photoField, where);
                        } else {
                            sql = string.Format("UPDATE [{0}] SET {1}, [{2}] = ? WHERE {3} ", m_photoTable, where, photoField, where);
                        }
                        if (!m_isTSql) {
                            sql = sql.Replace("[", "");
                            sql = sql.Replace("]", "");
                        }
                        adapter.UpdateCommand.CommandText = sql;
                        // Bound as an Image parameter sized to the byte count, so the whole buffer
                        // is sent.
                        adapter.UpdateCommand.Parameters.Add("@file", OdbcType.Image, content.Length).Value = content;
                        adapter.UpdateCommand.ExecuteNonQuery();
                    }
                }
                adapter.Dispose();
                if (closeConnection) {
                    Close();
                }
            } catch (Exception ex) {
                DisplayException(ex);
            }
            return status;
        }

        /// <summary>
        /// Check whether a photo record exists for the given key field value.
        /// </summary>
        private bool PhotoExists(string keyFieldValue) {
            // Reuses SavePhoto's connection, since it opens one only when m_connection is null.
            bool status = false;
            try {
                string where = "";
                string sql = "";
                if (m_keyFieldNumeric) {
                    where = string.Format("[{0}] = {1}", m_photoKeyField, NumericText(keyFieldValue));
                } else {
                    where = string.Format("[{0}] = '{1}'", m_photoKeyField, EscapeText(keyFieldValue));
                }
                if (m_keyTableOwner.Length > 0) {
                    sql = string.Format("SELECT [{0}] FROM [{1}].[{2}] WHERE {3} ", m_photoKeyField, m_keyTableOwner, m_photoTable, where);
                } else {
                    sql = string.Format("SELECT [{0}] FROM [{1}] WHERE {2} ", m_photoKeyField, m_photoTable, where);
                }
                if (!m_isTSql) {
                    sql = sql.Replace("[", "");
                    sql = sql.Replace("]", "");
                }
                bool closeConnection = false;
                if (m_connection == null) {
                    Open();
                    closeConnection = true;
                }
                OdbcDataAdapter adapter = new OdbcDataAdapter();
                adapter.SelectCommand = new OdbcCommand();
                adapter.SelectCommand.Connection = m_connection;
                adapter.SelectCommand.CommandType = CommandType.Text;
                adapter.SelectCommand.CommandText = sql;
                DataSet dataSet = new DataSet();
                adapter.Fill(dataSet);
                if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0) {
                    // Same textual key match as UpdatePhoto: 07 does not match a stored 7, and
                    // SavePhoto would then insert.
                    status = dataSet.Tables[0].Rows[0][m_photoKeyField].ToString() == keyFieldValue;
                }
                adapter.Dispose();
                if (closeConnection) {
                    Close();
                }
            } catch (Exception ex) {
                DisplayException(ex);
            }
            return status;
        }

        /// <summary>
        /// Read the content of a photo file.
        /// </summary>
        private byte[] GetPhoto(string filePath) {
            // Reads the whole file in one call; the int cast limits it to files shorter than 2 GB,
            // and a missing file throws to the caller.
            FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            BinaryReader reader = new BinaryReader(stream);
            byte[] content = reader.ReadBytes((int)stream.Length);
            reader.Close();
            stream.Close();
            return content;
        }

        /// <summary>
        /// Write photo data to a file, skipping the given number of header bytes.
        /// </summary>
        private void WritePhoto(string filePath, byte[] bytes, long offset) {
            // FileMode.Create replaces any existing file. With offset 78, a 10,078-byte buffer
            // writes its last 10,000 bytes; offset 0 writes everything.
            FileStream stream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
            BinaryWriter writer = new BinaryWriter(stream);
            if (offset > 0) {
                writer.Write(bytes, (int)offset, bytes.Length - (int)offset);
            } else {
                writer.Write(bytes);
            }
            writer.Close();
            stream.Close();
        }

        /// <summary>
        /// Extract photo A (photoNumber 1) or photo B of a record into a file.
        /// </summary>
        public bool LoadPhoto(int photoNumber, string filename, string keyFieldValue, bool isOLE) {
            bool status = false;
            try {
                string where = "";
                string sql = "";
                string photoField = "";
                // 1 picks photo field A; any other number, not only 2, picks field B.
                if (photoNumber == 1) {
                    photoField = m_photoFieldA;
                } else {
                    photoField = m_photoFieldB;
                }
                // The key condition is built as in SetCardNumber, but on the photo key column.
                if (m_keyFieldNumeric) {
                    where = string.Format("[{0}] = {1}", m_photoKeyField, NumericText(keyFieldValue));
                } else {
                    where = string.Format("[{0}] = '{1}'", m_photoKeyField, EscapeText(keyFieldValue));
                }
                if (m_keyTableOwner.Length > 0) {
                    sql = string.Format("SELECT [{0}], [{1}] FROM [{2}].[{3}] WHERE {4} ", m_photoKeyField, photoField, m_keyTableOwner, m_photoTable, where);
                } else {
                    sql = string.Format("SELECT [{0}], [{1}] FROM [{2}] WHERE {3} ", m_photoKeyField, photoField, m_photoTable, where);
                }
                if (!m_isTSql) {
                    sql = sql.Replace("[", "");
                    sql = sql.Replace("]", "");
                }
                bool closeConnection = false;
                if (m_connection == null) {
                    Open();
                    closeConnection = true;
                }
                OdbcDataAdapter adapter = new OdbcDataAdapter();
                adapter.SelectCommand = new OdbcCommand();
                adapter.SelectCommand.Connection = m_connection;
                adapter.SelectCommand.CommandType = CommandType.Text;
                adapter.SelectCommand.CommandText = sql;
                DataSet dataSet = new DataSet();
                adapter.Fill(dataSet);
                if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0) {
                    // A NULL photo comes back as DBNull, so the as-cast yields null, no file is
                    // written and false is returned.
                    byte[] content = dataSet.Tables[0].Rows[0][photoField] as byte[];
                    if (content != null) {
                        long offset = 0;
                        // The header is skipped only when the caller says the column holds OLE
                        // objects.
                        if (isOLE) {
                            offset = OLE_OFFSET;
                        }
                        WritePhoto(filename, content, offset);
                        status = true;
                    }
                }
                adapter.Dispose();
                if (closeConnection) {
                    Close();
                }
            } catch (Exception ex) {
                DisplayException(ex);
            }
            return status;
        }

        /// <summary>
        /// Store a photo file as photo A (photoNumber 1) or photo B of a record.
        /// </summary>
        public bool SavePhoto(int photoNumber, string filename, string keyValue) {
            bool status = false;
            // Nothing is stored when PHOTOINDB is not TRUE.
            if (!m_photoInDb) {
                return status;
            }
            // The file is read before the try, so a missing or unreadable file throws out of
            // SavePhoto instead of showing a message.
            byte[] content = GetPhoto(filename);
            string photoField = "";
            if (photoNumber == 1) {
                photoField = m_photoFieldA;
            } else {
                photoField = m_photoFieldB;
            }
            try {
                bool closeConnection = false;
                // The connection opened here stays open through PhotoExists and UpdatePhoto, which
                // reuse it because it is not null, and is closed at the end.
                if (m_connection == null) {
                    Open();
                    closeConnection = true;
                }
                string sql = "";
                // A new photo row gets the key as a literal and the bytes as a parameter; an
                // existing row is updated in place through UpdatePhoto.
                if (!PhotoExists(keyValue)) {
                    string keyText = "";
                    if (m_keyFieldNumeric) {
                        keyText = NumericText(keyValue);
                    } else {
                        keyText = string.Format("'{0}'", EscapeText(keyValue));
                    }
                    if (m_keyTableOwner.Length == 0) {
                        sql = string.Format("INSERT INTO [{0}] ([{1}], [{2}]) VALUES ({3}, ?)", m_photoTable, m_photoKeyField, photoField, keyText);
                    } else {
                        sql = string.Format("INSERT INTO [{0}].[{1}] ([{2}], [{3}]) VALUES ({4}, ?)", m_keyTableOwner, m_photoTable, m_photoKeyField, photoField, keyText);
                    }
                    if (!m_isTSql) {
                        sql = sql.Replace("[", "");
                        sql = sql.Replace("]", "");
                    }
                    OdbcCommand command = new OdbcCommand();
                    command.Connection = m_connection;
                    command.CommandText = sql;
                    command.Parameters.Add("@file", OdbcType.Image, content.Length).Value = content;
                    command.ExecuteNonQuery();
                    status = true;
                } else {
                    status = UpdatePhoto(keyValue, photoField, content);
                }
                if (closeConnection) {
                    Close();
                }
            } catch (Exception ex) {
                DisplayException(ex);
            }
            return status;
        }

        #endregion

        #region Field Access

        /// <summary>
        /// Clear the values of all the fields.
        /// </summary>
        public void New() {
            // Marks every field clean and empty; types are left as they were.
            foreach (FieldValue field in m_fields) {
                field.m_fieldDirty = false;
                field.m_value = null;
            }
        }

        /// <summary>
        /// Returns the text of the last field whose name matches after upper-casing, or an empty
        /// string when none matches or its value is null; a database NULL also gives empty text.
        /// </summary>
        public string GetField(string userfield) {
            string value = "";
            foreach (FieldValue field in m_fields) {
                if (field.m_userfield == userfield.ToUpper() && field.m_value != null) {
                    value = field.m_value.ToString();
                }
            }
            return value;
        }

        /// <summary>
        /// Returns -1 when no field matches or the value is null. Parsing uses the current culture;
        /// a value that is not an integer, including the empty text of a database NULL, shows the
        /// error and keeps -1.
        /// </summary>
        public int GetFieldInt(string userfield) {
            int value = -1;
            foreach (FieldValue field in m_fields) {
                if (field.m_userfield == userfield.ToUpper() && field.m_value != null) {
                    try {
                        value = int.Parse(field.m_value.ToString());
                    } catch (Exception ex) {
                        DisplayException(ex);
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Same rules as GetFieldInt within the short range: 40000 fails to parse, shows the error
        /// and returns -1.
        /// </summary>
        public short GetFieldShort(string userfield) {
            short value = -1;
            foreach (FieldValue field in m_fields) {
                if (field.m_userfield == userfield.ToUpper() && field.m_value != null) {
                    try {
                        value = short.Parse(field.m_value.ToString());
                    } catch (Exception ex) {
                        DisplayException(ex);
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Default is 0; parsing follows the current culture, so the text must use its decimal
        /// separator, and a failure shows the error and keeps 0.
        /// </summary>
        public float GetFieldFloat(string userfield) {
            float value = 0f;
            foreach (FieldValue field in m_fields) {
                if (field.m_userfield == userfield.ToUpper() && field.m_value != null) {
                    try {
                        value = float.Parse(field.m_value.ToString());
                    } catch (Exception ex) {
                        DisplayException(ex);
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Same rules as GetFieldFloat with double precision.
        /// </summary>
        public double GetFieldDouble(string userfield) {
            double value = 0d;
            foreach (FieldValue field in m_fields) {
                if (field.m_userfield == userfield.ToUpper() && field.m_value != null) {
                    try {
                        value = double.Parse(field.m_value.ToString());
                    } catch (Exception ex) {
                        DisplayException(ex);
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// The value must be a boxed bool, as SetField(bool) stores; any other type, including
        /// DBNull, shows the error and returns false.
        /// </summary>
        public bool GetFieldBool(string userfield) {
            bool value = false;
            foreach (FieldValue field in m_fields) {
                if (field.m_userfield == userfield.ToUpper() && field.m_value != null) {
                    try {
                        value = (bool)field.m_value;
                    } catch (Exception ex) {
                        DisplayException(ex);
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Returns the whole text of the value, not a single character.
        /// </summary>
        public string GetFieldChar(string userfield) {
            string value = "";
            foreach (FieldValue field in m_fields) {
                if (field.m_userfield == userfield.ToUpper() && field.m_value != null) {
                    try {
                        value = field.m_value.ToString();
                    } catch (Exception ex) {
                        DisplayException(ex);
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// All six parts are -1 unless a matching field holds a DateTime; a true return means they
        /// came from the last such field.
        /// </summary>
        public bool GetField(string field, ref int year, ref int month, ref int day, ref int hour, ref int minute, ref int second) {
            bool status = false;
            year = month = day = hour = minute = second = -1;
            foreach (FieldValue fieldValue in m_fields) {
                try {
                    if (fieldValue.m_userfield == field.ToUpper() && fieldValue.m_value != null && fieldValue.m_value is DateTime) {
                        DateTime date = (DateTime)fieldValue.m_value;
                        year = date.Year;
                        month = date.Month;
                        day = date.Day;
                        hour = date.Hour;
                        minute = date.Minute;
                        second = date.Second;
                        status = true;
                    }
                } catch {
                }
            }
            return status;
        }

        /// <summary>
        /// Each typed overload boxes its value and forwards to the private SetField, whose recorded
        /// type then decides how Save writes it.
        /// </summary>
        public bool SetField(string field, string value) {
            object objectValue = value;
            return SetField(field, objectValue);
        }

        public bool SetField(string field, int value) {
            object objectValue = value;
            return SetField(field, objectValue);
        }

        public bool SetField(string field, char value) {
            object objectValue = value;
            return SetField(field, objectValue);
        }

        public bool SetField(string field, short value) {
            object objectValue = value;
            return SetField(field, objectValue);
        }

        public bool SetField(string field, double value) {
            object objectValue = value;
            return SetField(field, objectValue);
        }

        public bool SetField(string field, float value) {
            object objectValue = value;
            return SetField(field, objectValue);
        }

        public bool SetField(string field, bool value) {
            object objectValue = value;
            return SetField(field, objectValue);
        }

        /// <summary>
        /// The DateTime constructor throws for impossible parts, such as month 13, and nothing here
        /// catches it.
        /// </summary>
        public bool SetField(string field, int year, int month, int day, int hour, int minute, int second) {
            object objectValue = new DateTime(year, month, day, hour, minute, second);
            return SetField(field, objectValue);
        }

        /// <summary>
        /// Every field with the matching USERINFO name is updated, and false means none matched.
        /// The runtime type of value replaces m_type, and when a field matches, a null value throws
        /// at GetType.
        /// </summary>
        private bool SetField(string field, object value) {
            bool status = false;
            foreach (FieldValue fieldValue in m_fields) {
                if (fieldValue.m_userfield == field.ToUpper()) {
                    fieldValue.m_type = value.GetType();
                    fieldValue.m_value = value;
                    fieldValue.m_fieldDirty = true;
                    status = true;
                }
            }
            return status;
        }

        #endregion

        /// <summary>
        /// Shows a modal message box; each catch that calls it turns the exception into a false or
        /// default return for its caller.
        /// </summary>
        private void DisplayException(Exception ex) {
            MessageBox.Show(ex.Message, "Database error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
    }

}
