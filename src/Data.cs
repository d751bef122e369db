/*
 * Wraps one SQL Server Compact database file and a single connection to it, with form-driven
 * actions to create, open, compact, merge-replicate, export and import it. OpenDatabase or
 * CreateDatabase must run first, because the command builders and SQL execute methods all work on
 * the connection they set. Commands join the transaction opened by BeginTransaction until it is
 * committed or rolled back. SQL text is built by concatenation: the SQL-prefixed helpers write
 * literals, and the DB-prefixed helpers turn DBNull into fixed values. Engine errors from the
 * execute methods surface as ApplicationException carrying the SQL, which the import path uses to
 * fall back from insert to update, and Export's SQL format writes GO-separated batches that
 * ExecuteFile reads back.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using static System.Environment;
using System.Text;
using System.Xml;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Brarira.Framework.Forms;

namespace Brarira.Framework
{
    public class Data
    {
        /// <summary>
        /// Caption used for every message box this class shows.
        /// </summary>
        private const string TITLE = "Data Access";

        /// <summary>
        /// The one connection all SQL helpers run on; null before the first open and after
        /// CloseDatabase. OpenDatabase closes the previous one first, so this object holds at most
        /// one connection.
        /// </summary>
        private DbConnection _connection;
        /// <summary>
        /// Set by BeginTransaction and cleared by commit or rollback; while it is non-null,
        /// commands built here are enlisted in it.
        /// </summary>
        private DbTransaction _transaction;
        /// <summary>
        /// Read only by NextId, where true limits the search to ids above 1000000 and makes the
        /// first id 1000001.
        /// </summary>
        private bool _isUserIdentityRange;
        /// <summary>
        /// Empty means no file has been chosen: CreateDatabase then asks with a save dialog, and
        /// SynchroniseDatabase, when no new subscription is requested, asks with an open dialog and
        /// skips reopening afterwards.
        /// </summary>
        private string _databaseFileName = String.Empty;
        /// <summary>
        /// Added to the connection string only when non-empty; the overloads that take a password
        /// replace it, and those that don't keep the last one.
        /// </summary>
        private string _databasePassword = String.Empty;

        #region File Actions

        /// <summary>
        /// Native entry points from coredll.dll, the Windows CE system library; handles and
        /// structure pointers are declared as int.
        /// </summary>
        [DllImport("coredll.dll")]
        private static extern int CreateProcess(
                string lpApplicationName,
                string lpCommandLine,
                int lpProcessAttributes,
                int lpThreadAttribute,
                int bInheritHandles,
                int dwCreationFlags,
                int lpEnvironment,
                int lpCurrentDirectory,
                int lpStatupInfo,
                int lpProcessInformation);

        [DllImport("coredll.dll")]
        private static extern int WaitForSingleObject(int hHandle, int dwMilliseconds);

        #endregion

        #region Destructor

        /// <summary>
        /// The finalizer closes the connection if Dispose was not called.
        /// </summary>
        ~Data()
        {
            CloseDatabase();
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Shows an open-file dialog for .sdf files and, on OK, stores the choice in
        /// _databaseFileName; OpenDatabase calls it after a failed open so the next pass of its
        /// loop tries the new file. The cursor is reset so a wait cursor does not stay over the
        /// dialog.
        /// </summary>
        private bool SelectDatabase()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "SQL databases|*.sdf|All Files|*.*";
            openFileDialog.FilterIndex = 1;
            Cursor.Current = Cursors.Default;
            if (openFileDialog.ShowDialog() != DialogResult.OK)
                return false;
            _databaseFileName = openFileDialog.FileName;
            return true;
        }

        /// <summary>
        /// Turns a failure from an execute call into the exception the caller throws. Only
        /// SqlCeException is converted, into an ApplicationException whose message is FormatErrors'
        /// text including the command's SQL; any other exception is rethrown here, so for it the
        /// caller's throw is not reached. ImportRow and ImportTable catch ApplicationException to
        /// decide between an update retry and asking the user.
        /// </summary>
        private Exception BuildError(Exception e, DbCommand command)
        {
            if (!(e is SqlCeException))
                throw e;

            return new ApplicationException(FormatErrors(e, command.CommandText));
        }

        private string FormatErrors(Exception e)
        {
            return FormatErrors(e, null);
        }
        /// <summary>
        /// Builds a multi-line error report: a header, the SQL if given, every inner exception
        /// message from the outermost down, the message, and for SqlCeException its source, native
        /// error, HResult and each entry of its Errors collection. Anything that throws while
        /// reading these is swallowed and the text built so far is returned.
        /// </summary>
        private string FormatErrors(Exception e, string sql)
        {
            String errMsg = "SQL Exception:" + NewLine;
            try
            {
                if (sql != null)
                    errMsg += "SQL: " + sql + NewLine;

                for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException)
                    errMsg += "Inner Exception: " + inner.Message + NewLine;

                errMsg += "Message: " + e.Message + NewLine;

                if (e is SqlCeException)
                {
                    SqlCeException sqlceex = e as SqlCeException;
                    errMsg += "Source: " + sqlceex.Source + NewLine;
                    errMsg += "NativeError: " + sqlceex.NativeError + NewLine;
                    errMsg += "HResult: " + sqlceex.HResult + NewLine;
                    for (int i = 0; i < sqlceex.Errors.Count; i++)
                    {
                        errMsg += NewLine + sqlceex.Errors[i];
                    }
                }
            }
            catch
            { }
            return errMsg;
        }

        /// <summary>
        /// Writing sets the file used by the next OpenDatabase or CreateDatabase call without
        /// opening anything.
        /// </summary>
        public string DBFileName
        {
            set
            {
                _databaseFileName = value;
            }
            get
            {
                return _databaseFileName;
            }
        }

        public string DBPassword
        {
            set
            {
                _databasePassword = value;
            }
            get
            {
                return _databasePassword;
            }
        }

        /// <summary>
        /// Write-only switch for NextId's id range.
        /// </summary>
        public bool UserIdentityRange
        {
            set
            {
                _isUserIdentityRange = value;
            }
        }
        #endregion

        #region SQL String Values

        /// <summary>
        /// Single-quote form used for SQL statements; ImportRow builds its INSERT and UPDATE values
        /// with it.
        /// </summary>
        private static string SQLValue(string typeName, object value)
        {
            return SQLValue(typeName, value, "'");
        }
        /// <summary>
        /// Builds an SQL literal for a value of the named .NET type. stringQuote sets the quote
        /// used around strings and Guids and, when it is not a single quote, around dates as well.
        /// </summary>
        private static string SQLValue(string typeName, object value, string stringQuote)
        {
            string returnValue;
            // Checked before the type switch, so a null becomes NULL in every format; Export skips
            // null fields in CSV before they reach here, leaving an empty field.
            if (value == DBNull.Value)
                return "NULL";

            switch (typeName)
            {
                case "System.String":
                    // An empty string is written as DBNull is: NULL in SQL, an empty field in CSV. An
                    // empty value and a missing value therefore look the same after export or import.
                    if (value.ToString() == String.Empty)
                        return stringQuote == "'" ? "NULL" : String.Empty;
                    returnValue = DBString(value);
                    // In SQL, SQLString wraps the text in single quotes and doubles any embedded
                    // single quote. With any other quote the text goes out between stringQuote with
                    // only that quote doubled: O'Neil becomes "O'Neil", 12" becomes "12""".
                    if (stringQuote == "'")
                        return SQLString(returnValue);
                    return stringQuote + returnValue.Replace(stringQuote, stringQuote + stringQuote) + stringQuote;

                // The SQL form goes through SQLDate, so DateTime.MinValue becomes NULL; other
                // quotes get the same invariant pattern with no MinValue check.
                case "System.DateTime":
                    if (stringQuote == "'")
                        return SQLDate(DBDate(value));
                    return stringQuote + DBDate(value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + stringQuote;

                case "System.Boolean":
                    return SQLBoolean(DBBool(value));

                // Floating and decimal values go through DBDouble and SQLNumber, so they are
                // written as a double with a period separator: a decimal 12.50 comes out as 12.5.
                case "System.Double":
                case "System.Single":
                case "System.Decimal":
                    return SQLNumber(DBDouble(value));

                case "System.Byte":
                case "System.SByte":
                case "System.Int16":
                case "System.UInt16":
                case "System.Int32":
                case "System.UInt32":
                case "System.Int64":
                case "System.UInt64":
                    return value.ToString();

                // Guids are wrapped in stringQuote without escaping; their default text holds only
                // hex digits and hyphens.
                case "System.Guid":
                    return stringQuote + value.ToString() + stringQuote;

                case "System.Byte[]":
                    // Binary data is written as a hexadecimal constant: 0x01FF.
                    return "0x" + BitConverter.ToString((byte[])value).Replace("-", String.Empty);

                default:
                    return typeName;
            }
        }

        /// <summary>
        /// Quotes text for SQL by doubling single quotes: O'Neil becomes 'O''Neil'. Null and empty
        /// text both become NULL.
        /// </summary>
        public static string SQLString(string dataString)
        {
            if (dataString == null || dataString == String.Empty)
                return "NULL";

            return "'" + dataString.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Brackets an identifier, doubling any closing bracket inside it: a]b becomes [a]]b].
        /// </summary>
        private static string SQLName(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Formats with en-US number rules and user overrides off, so the decimal separator is a
        /// period whatever the device culture: 1234.5 stays 1234.5, not 1234,5, and no grouping is
        /// added.
        /// </summary>
        public static string SQLNumber(double value)
        {
            return value.ToString(new CultureInfo("en-US", false).NumberFormat);
        }

        /// <summary>
        /// DateTime.MinValue, the value DBDate returns for DBNull, maps back to NULL.
        /// </summary>
        public static string SQLDate(DateTime dataDate)
        {
            if (dataDate == DateTime.MinValue)
                return "NULL";

            // The invariant culture keeps the Gregorian year and the colons whatever the device
            // culture is.
            return "'" + dataDate.ToString(@"yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
        }

        /// <summary>
        /// Booleans become 1 or 0, the form a bit column takes.
        /// </summary>
        public static string SQLBoolean(bool dataBoolean)
        {
            if (dataBoolean)
                return "1";

            return "0";
        }

        #endregion

        #region DataType Conversions

        /// <summary>
        /// The DB converters below turn a field value into a plain .NET value, replacing DBNull
        /// with a fixed value; here DBNull becomes an empty string and anything else its ToString
        /// text.
        /// </summary>
        public static string DBString(object value)
        {
            if (value == DBNull.Value)
                return String.Empty;

            return value.ToString();
        }

        /// <summary>
        /// DBNull becomes DateTime.MinValue, which SQLDate turns back into NULL.
        /// </summary>
        public static DateTime DBDate(object value)
        {
            if (value == DBNull.Value)
                return DateTime.MinValue;

            return System.Convert.ToDateTime(value);
        }

        /// <summary>
        /// DBNull becomes -1.
        /// </summary>
        public static int DBIdentity(object value)
        {
            if (value == DBNull.Value)
                return -1;

            return System.Convert.ToInt32(value);
        }

        /// <summary>
        /// DBNull becomes Int32.MinValue.
        /// </summary>
        public static int DBInt32(object value)
        {
            if (value == DBNull.Value)
                return Int32.MinValue;

            return System.Convert.ToInt32(value);
        }

        /// <summary>
        /// DBNull becomes double.MinValue.
        /// </summary>
        public static double DBDouble(object value)
        {
            if (value == DBNull.Value)
                return double.MinValue;

            return System.Convert.ToDouble(value);
        }

        /// <summary>
        /// DBNull becomes false, the same as a stored false.
        /// </summary>
        public static bool DBBool(object value)
        {
            if (value == DBNull.Value)
                return false;

            return System.Convert.ToBoolean(value);
        }

        /// <summary>
        /// Builds the SqlCe connection string from the file and password fields: file data.sdf with
        /// password pw gives Data Source=data.sdf;Password=pw, and without a password just Data
        /// Source=data.sdf.
        /// </summary>
        private string ConnectionString
        {
            get
            {
                if (DBPassword == null || _databasePassword == String.Empty)
                    return "Data Source=" + _databaseFileName;
                return "Data Source=" + _databaseFileName + ";Password=" + _databasePassword;
            }
        }

        #endregion

        #region Database Actions

        /// <summary>
        /// These overloads set the file and password fields before the shared CreateDatabase; the
        /// one-argument form keeps whatever password was set before.
        /// </summary>
        public bool CreateDatabase(string databaseFileName, string databasePassword)
        {
            _databaseFileName = databaseFileName;
            _databasePassword = databasePassword;
            return CreateDatabase();
        }
        public bool CreateDatabase(string databaseFileName)
        {
            _databaseFileName = databaseFileName;
            return CreateDatabase();
        }
        /// <summary>
        /// Asks for a file when none is set, creates an empty database there with the current
        /// password, then opens it through OpenDatabase and returns that result. A cancelled dialog
        /// returns false with nothing created.
        /// </summary>
        public bool CreateDatabase()
        {
            if (_databaseFileName == "")
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "SQL databases|*.sdf|All Files|*.*";
                saveFileDialog.FilterIndex = 1;
                if (saveFileDialog.ShowDialog() != DialogResult.OK)
                    return false;
                _databaseFileName = saveFileDialog.FileName;
            }

            // The engine is built from the same connection string as the later open and is only
            // used to create the file.
            SqlCeEngine engine = new SqlCeEngine(ConnectionString);
            engine.CreateDatabase();
            engine.Dispose();
            return OpenDatabase();
        }
        /// <summary>
        /// Same pattern as the CreateDatabase overloads: set the fields, then run the shared
        /// OpenDatabase.
        /// </summary>
        public bool OpenDatabase(string databaseFileName, string databasePassword)
        {
            _databaseFileName = databaseFileName;
            _databasePassword = databasePassword;
            return OpenDatabase();
        }
        public bool OpenDatabase(string databaseFileName)
        {
            _databaseFileName = databaseFileName;
            return OpenDatabase();
        }
        public bool OpenDatabase()
        {
            // A connection this object already holds is closed first. Keeps trying until the
            // connection opens, the user cancels the file choice, or a case returns directly. The
            // password is kept when the user picks another file.
            CloseDatabase();
            while (true)
            {
                try
                {
                    _connection = new SqlCeConnection(ConnectionString);
                    _connection.Open();
                    return true;
                }
                catch (SqlCeException e)
                {
                    // The native error decides what happens: 25035 shows an in-use message and
                    // gives up; 25017 offers a repair through CompactDatabase and returns its
                    // result; 25046 and any other code show a message and fall through so the user
                    // can pick another file.
                    switch (e.NativeError)
                    {
                        case 25035: 
                            MessageBox.Show("The database is already in use.", TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        case 25046:
                            MessageBox.Show("The database file cannot be found.\nPlease select an alternative database.", TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            break;
                        case 25017:
                            if (MessageBox.Show("Database is corrupt.  Do you want to attempt to repair?", TITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.No)
                                return false;
                            // CompactDatabase reopens on success, so a repaired file ends this
                            // call open; if that reopen hits the same error, the repair question
                            // is asked again.
                            return CompactDatabase();
                        default: 
                            MessageBox.Show("Error: " + e.NativeError.ToString() + "\nThe database file cannot be found or is invalid.\nPlease select an alternative database.", TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            break;
                    }
                }
                // Reached only after a shown error that did not return; picking a file loops back
                // with the new name, and cancelling ends with false and no open connection.
                if (!SelectDatabase())
                {
                    return false;
                }
                
            }
        }

        public bool CompactDatabase()
        {
            return CompactDatabase(true);
        }
        /// <summary>
        /// Closes the connection, then shrinks the file in place with SqlCeEngine using the same
        /// connection string, showing a message on success or failure. On failure it returns false
        /// with the database closed; on success with reOpen it returns OpenDatabase's result,
        /// otherwise true with the database closed.
        /// </summary>
        public bool CompactDatabase(bool reOpen)
        {
            CloseDatabase();

            // The cursor is set back to default before either message box so the user gets a
            // normal cursor over it.
            Cursor.Current = Cursors.WaitCursor;
            SqlCeEngine engine = new SqlCeEngine(ConnectionString);
            bool success = false;
            try
            {
                engine.Shrink();
                success = true;
            }
            catch (SqlCeException e)
            {
                Cursor.Current = Cursors.Default;
                MessageBox.Show("Error occurred:" + NewLine + e.Message, TITLE, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            engine.Dispose();
            if (success)
            {
                Cursor.Current = Cursors.Default;
                MessageBox.Show("Database compacted successfully.", TITLE, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            if (success && reOpen)
                return OpenDatabase();

            return success;
        }

        /// <summary>
        /// Collects replication settings from the DataReplication form and runs the synchronisation
        /// with them; a cancelled form returns false.
        /// </summary>
        public bool SynchroniseDatabase()
        {
            DataReplication frmSynchronise = new DataReplication();
            if (frmSynchronise.ShowDialog() != DialogResult.OK)
                return false;

            bool success = SynchroniseDatabase(frmSynchronise.Settings);
            frmSynchronise.Dispose();
            frmSynchronise = null;
            return success;
        }
        /// <summary>
        /// Merges the local database with a server publication through SqlCeReplication. The local
        /// file comes from one of three places: a new file chosen in a save dialog when the
        /// settings ask for a new subscription, else the file already in use, else a file the user
        /// picks and confirms. Returns true only if Synchronize finished.
        /// </summary>
        public bool SynchroniseDatabase(ReplicationSettings replicationSettings)
        {
            string fileName = String.Empty;
            string password = String.Empty;
            
            // Get database file
            if (replicationSettings.IsNew)
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "SQL databases|*.sdf|All Files|*.*";
                saveFileDialog.FilterIndex = 1;
                if (saveFileDialog.ShowDialog() == DialogResult.Cancel)
                    return false;
                fileName = saveFileDialog.FileName;
                password = replicationSettings.DBPassword;
                // The chosen path is cleared first; the database is then created there by
                // AddSubscription with CreateDatabase below.
                if (System.IO.File.Exists(fileName))
                    System.IO.File.Delete(fileName);
            }
            else if (_databaseFileName != "")
            {
                // The current file is synchronised in place with the stored password; this
                // object's connection is closed first and reopened at the end.
                fileName = _databaseFileName;
                password = DBPassword;
                CloseDatabase();
            }
            else
            {
                // With no file set, the user picks one and must confirm it; its password comes
                // from the settings.
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "SQL databases|*.sdf|All Files|*.*";
                openFileDialog.FilterIndex = 1;
                if (openFileDialog.ShowDialog() == DialogResult.Cancel)
                    return false;
                if (MessageBox.Show("Please confirm that " + openFileDialog.FileName + " should be synchronised.", TITLE, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.Cancel)
                    return false;
                fileName = openFileDialog.FileName;
                password = replicationSettings.DBPassword;
            }

            Cursor.Current = Cursors.WaitCursor;
            // Set connection string
            string connString = "Data Source=" + fileName + ";";
            // Replication uses its own connection string, whose password key is SSCE:Database
            // Password rather than the Password key of ConnectionString.
            if (password != null && password != string.Empty)
                connString += "SSCE:Database Password=" + password + ";";

            bool success = false;
            SqlCeReplication rep = null;
            try
            {
                rep = new SqlCeReplication(
                    replicationSettings.IpAddress,
                    replicationSettings.IpUserid,
                    replicationSettings.IpPassword,
                    replicationSettings.SqlServer,
                    replicationSettings.SqlDatabase,
                    replicationSettings.SqlUserid,
                    replicationSettings.SqlPassword,
                    replicationSettings.Publication,
                    replicationSettings.Subscription,
                    connString
                    );
                // A new subscription creates and registers the local database before the first
                // Synchronize; an existing file is synchronised as it is.
                if (replicationSettings.IsNew)
                    rep.AddSubscription(AddOption.CreateDatabase);

                rep.Synchronize();
                success = true;
            }
            catch (SqlCeException xcp)
            {
                Cursor.Current = Cursors.Default;
                // This HResult gets a message about write permissions on the server folder; any
                // other engine error shows FormatErrors' full report. Either way success stays
                // false.
                if (xcp.HResult == -2147024891)
                    MessageBox.Show("No write permissions to SQL-CE server folder granted to IIS user.", TITLE, MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show(FormatErrors(xcp), TITLE, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                if (rep != null)
                    rep.Dispose();
            }

            // Reopens the file named in _databaseFileName whatever the outcome; in the
            // new-subscription case that is the file that was set before, not the one just
            // created.
            if (_databaseFileName != "")
                OpenDatabase();

            Cursor.Current = Cursors.Default;

            return success;
        }


        public bool Export()
        {
            return Export(null);
        }
        /// <summary>
        /// Asks DataImportExport for a format, table list and file name, then writes the tables
        /// there: XML through a DataSet, or SQL and CSV row by row from a data reader. A cancelled
        /// dialog returns false; otherwise a success message follows and true is returned.
        /// </summary>
        public bool Export(List<string> tables)
        {
            ExportFormat format = ExportFormat.Xml;
            List<string> exportTables = null;
            string fileName = string.Empty;
            using (DataImportExport frmExport = new DataImportExport())
            {
                // Without a list the form is given the connection; with one it is given just those
                // table names.
                if (tables == null)
                {
                    if (frmExport.Export(_connection as SqlCeConnection) == DialogResult.Cancel)
                        return false;
                }
                else
                {
                    if (frmExport.Export(tables) == DialogResult.Cancel)
                        return false;
                }
                format = frmExport.Format;
                exportTables = frmExport.Tables;
                fileName = frmExport.FileName;
            }

            Cursor.Current = Cursors.WaitCursor;

            bool first;
            string quote = "'";
            switch (format)
            {
                case ExportFormat.Xml:
                    // Each table is loaded into its own DataTable named after it, so the XML holds
                    // one set of rows per table.
                    DataSet ds = new DataSet();
                    foreach (string selectedTable in exportTables)
                    {
                        DbCommand command = SQLCommand("SELECT * FROM [" + selectedTable + "]");
                        FillTable(ds, command, selectedTable);
                    }

                    // Export table to file
                    System.IO.FileStream fileStream = new System.IO.FileStream(fileName, System.IO.FileMode.Create);
                    // The file is written as UTF-8 with the schema included, so a later ReadXml in
                    // Import can rebuild the column types.
                    XmlTextWriter xmlWriter = new XmlTextWriter(fileStream, System.Text.Encoding.UTF8);
                    xmlWriter.Formatting = Formatting.Indented;
                    ds.WriteXml(xmlWriter, XmlWriteMode.WriteSchema);
                    xmlWriter.Close();
                    
                    break;

                case ExportFormat.Sql:
                case ExportFormat.Csv:
                    // SQL and CSV share one writer and one loop; the column filter is the same in
                    // the header and value loops, so the fields line up with the names.
                    StreamWriter strm = File.CreateText(fileName);
                    foreach (string selectedTable in exportTables)
                    {
                        if (format == ExportFormat.Sql)
                        {
                            // The SQL script brackets each table's inserts with IDENTITY_INSERT ON
                            // and OFF so stored identity values can be inserted as they are, and
                            // ends every statement with a GO line, which ExecuteFile uses to split
                            // batches.
                            strm.WriteLine("SET IDENTITY_INSERT [" + selectedTable + "] ON");
                            strm.WriteLine("GO");
                        }
                        // Run through ExecuteSQLReader, so the reader joins any open transaction;
                        // it is closed before the next table is read.
                        DbDataReader dbr = ExecuteSQLReader("SELECT * FROM [" + selectedTable + "]");
                        first = true;
                        while (dbr.Read())
                        {
                            StringBuilder sb = new StringBuilder();

                            switch (format)
                            {
                                case ExportFormat.Sql:
                                    sb.Append("INSERT INTO [" + selectedTable + "] (");
                                    for (int i = 0; i < dbr.FieldCount; i++)
                                    {
                                        string fldName = dbr.GetName(i);
                                        // Columns named s_Generation or s_RowLineage, and any
                                        // starting with __sys, are left out; RowGUID is kept here,
                                        // unlike in ImportRow.
                                        if (fldName != "s_Generation" && fldName != "s_RowLineage" && !fldName.StartsWith("__sys"))
                                            sb.Append("[" + fldName + "],");
                                    }
                                    sb.Remove(sb.Length - 1, 1);	// Remove last comma
                                    sb.Append(") VALUES (");
                                    break;
                                case ExportFormat.Csv:
                                    // The CSV header line is written just before the first row's
                                    // values, so a table with no rows writes nothing at all, and
                                    // each table in one file gets its own header.
                                    if (first)
                                    {
                                        // From the first CSV row on, strings and Guids are wrapped
                                        // in double quotes; the SQL format keeps single quotes.
                                        quote = "\"";
                                        for (int i = 0; i < dbr.FieldCount; i++)
                                        {
                                            string fldName = dbr.GetName(i);
                                            if (fldName != "s_Generation" && fldName != "s_RowLineage" && !fldName.StartsWith("__sys"))
                                                sb.Append(fldName + ",");

                                        }
                                        sb.Remove(sb.Length - 1, 1);	// Remove last comma
                                        strm.WriteLine(sb.ToString());
                                        sb.Length = 0;
                                    }
                                    break;
                            }


                            for (int i = 0; i < dbr.FieldCount; i++)
                            {
                                string fldName = dbr.GetName(i);
                                if (fldName != "s_Generation" && fldName != "s_RowLineage" && !fldName.StartsWith("__sys"))
                                {
                                    // In CSV a null leaves the field empty; in SQL it goes to
                                    // SQLValue and becomes NULL. A row of 5, null and ab is
                                    // written in CSV as 5,,"ab".
                                    if (dbr[i] != DBNull.Value || format == ExportFormat.Sql)
                                    {
                                        // The field's .NET type name selects the literal form in
                                        // SQLValue.
                                        sb.Append(SQLValue(dbr.GetFieldType(i).ToString(), dbr[i], quote));
                                    }
                                    sb.Append(",");
                                }
                            }
                            sb.Remove(sb.Length - 1, 1);	// Remove last comma
                            if (format == ExportFormat.Sql)
                                sb.Append(")");
                            strm.WriteLine(sb.ToString());
                            if (format == ExportFormat.Sql)
                                strm.WriteLine("GO");
                            first = false;
                        }
                        dbr.Close();
                        dbr.Dispose();
                        if (format == ExportFormat.Sql)
                        {
                            strm.WriteLine("SET IDENTITY_INSERT [" + selectedTable + "] OFF");
                            strm.WriteLine("GO");
                        }
                    }
                    strm.Close();
                    break;
            }
            Cursor.Current = Cursors.Default;
            MessageBox.Show("Export completed successfully.", TITLE, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;

        }

        public bool Import()
        {
            return Import(null);
        }
        /// <summary>
        /// Mirrors Export: the dialog picks format, tables and file, then the data goes into the
        /// open database. CSV fills one table named by the first entry of the table list and
        /// imports it, and XML imports every table found in the file. SQL runs the script through
        /// ExecuteFile and returns its result, with ExecuteFile's own message instead of the one at
        /// the end.
        /// </summary>
        public bool Import(List<string> tables)
        {
            ExportFormat format = ExportFormat.Xml;
            List<string> importTables = null;
            string fileName = String.Empty;
            using (DataImportExport frmImport = new DataImportExport())
            {
                if (tables == null)
                {
                    if (frmImport.Import(_connection as SqlCeConnection) == DialogResult.Cancel)
                        return false;
                }
                else
                {
                    if (frmImport.Import(tables) == DialogResult.Cancel)
                        return false;
                }
                format = frmImport.Format;
                importTables = frmImport.Tables;
                fileName = frmImport.FileName;
            }

            Cursor.Current = Cursors.WaitCursor;
            DataSet ds;
    
            switch (format)
            {
                case ExportFormat.Csv:
                    ds = new DataSet();
                    try
                    {
                        // Any failure while reading the CSV is shown and ends the import with
                        // false before any row is written.
                        CsvDataAdapter csvAdapter = new CsvDataAdapter(fileName, true);
                        csvAdapter.Fill(ds, importTables[0]);
                    }
                    catch (Exception e)
                    {
                        Cursor.Current = Cursors.Default;
                        MessageBox.Show("Error converting csv file:" + NewLine + e.Message, TITLE, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return false;
                    }
                    ImportTable(ds.Tables[0]);
                    break;

                case ExportFormat.Sql:
                        return ExecuteFile(fileName);

                case ExportFormat.Xml:
                    ds = new DataSet();
                    // Table names come from the file, so rows go to the tables of the same names.
                    ds.ReadXml(fileName);
                    foreach (DataTable dt in ds.Tables)
                        ImportTable(dt);
                    break;
            }
            
            Cursor.Current = Cursors.Default;
            MessageBox.Show("Import completed successfully.", TITLE, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        /// <summary>
        /// Inserts or updates every row of the table through ImportRow. An ApplicationException on
        /// a row asks the user whether to go on; No stops at that row, Yes moves to the next one.
        /// </summary>
        public void ImportTable(DataTable dt)
        {
            //find keyName
            string keyName = "Id";
            // The key for updates is the first column ImportRow would write: with columns RowGUID,
            // CustomerId and Name it is CustomerId. If every column is filtered out, Id is used.
            foreach (DataColumn dc in dt.Columns)
            {
                if (dc.ColumnName != "RowGUID" && dc.ColumnName != "s_Generation" && dc.ColumnName != "s_RowLineage" && !dc.ColumnName.StartsWith("__sys"))
                {
                    keyName = dc.ColumnName;
                    break;
                }
            }

            foreach (DataRow dr in dt.Rows)
            {
                try
                {
                    ImportRow(dt, dr, keyName);
                }
                catch (ApplicationException e)
                {
                    Cursor.Current = Cursors.Default;
                    if (MessageBox.Show("Error on import:" + NewLine + e.Message + NewLine + NewLine + "Do you want to continue?", TITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.No)
                        return;
                    Cursor.Current = Cursors.WaitCursor;
                }
            }
        }

        public void ImportRow(DataTable dt, DataRow dr)
        {
            ImportRow(dt, dr, "Id");
        }
        /// <summary>
        /// Tries an INSERT of every written column and, if the engine rejects it, an UPDATE of the
        /// same columns matched on keyName. With table T, key Id and a row Id=7, Name=A: INSERT
        /// INTO [T]([Id],[Name]) VALUES (7,'A'), and on failure UPDATE [T] SET [Name]='A' WHERE
        /// [Id] = 7. Any failure leaves as an ApplicationException, which ImportTable catches.
        /// </summary>
        public void ImportRow(DataTable dt, DataRow dr, string keyName)
        {
            StringBuilder sbInsert = new StringBuilder();
            sbInsert.Append("INSERT INTO " + SQLName(dt.TableName) + "(");
            // Columns are matched to values by position; RowGUID, s_Generation, s_RowLineage and
            // __sys columns are skipped in both lists.
            for (int i = 0; i < dr.ItemArray.Length; i++)
            {
                DataColumn dc = dt.Columns[i];
                if (dc.ColumnName != "RowGUID" && dc.ColumnName != "s_Generation" && dc.ColumnName != "s_RowLineage" && !dc.ColumnName.StartsWith("__sys"))
                    sbInsert.Append(SQLName(dc.ColumnName) + ",");
            }
            // Drops the trailing comma left by the loop by replacing a comma only within the last
            // character.
            sbInsert.Replace(",", "", sbInsert.Length - 1, 1);
            sbInsert.Append(") VALUES (");
            for (int i = 0; i < dr.ItemArray.Length; i++)
            {
                DataColumn dc = dt.Columns[i];
                if (dc.ColumnName != "RowGUID" && dc.ColumnName != "s_Generation" && dc.ColumnName != "s_RowLineage" && !dc.ColumnName.StartsWith("__sys"))
                {
                    sbInsert.Append(SQLValue(dc.DataType.ToString(), dr[i]));
                    sbInsert.Append(",");
                }
            }
            sbInsert.Replace(",", "", sbInsert.Length - 1, 1);
            sbInsert.Append(")");

            try
            {
                ExecuteSQLNonQuery(sbInsert.ToString());
            }
            catch (ApplicationException)
            {
                // Try an update
                StringBuilder sbUpdate = new StringBuilder();
                // Reached only for ApplicationException, which BuildError makes from engine errors
                // such as a duplicate key; the key column is left out of SET so only the other
                // columns change.
                sbUpdate.Append("UPDATE " + SQLName(dt.TableName) + " SET ");
                for (int i = 0; i < dr.ItemArray.Length; i++)
                {
                    DataColumn dc = dt.Columns[i];
                    if (dc.ColumnName != "RowGUID" && dc.ColumnName != "s_Generation" && dc.ColumnName != "s_RowLineage" && !dc.ColumnName.StartsWith("__sys") && dc.ColumnName != keyName)
                    {
                        sbUpdate.Append(SQLName(dc.ColumnName) + "=");
                        sbUpdate.Append(SQLValue(dc.DataType.ToString(), dr[i]));
                        sbUpdate.Append(",");
                    }
                }
                sbUpdate.Replace(",", "", sbUpdate.Length - 1, 1);
                // The key value is written as the values above are.
                sbUpdate.Append(" WHERE " + SQLName(keyName) + " = " + SQLValue(dt.Columns[keyName].DataType.ToString(), dr[keyName]));
                try
                {
                    ExecuteSQLNonQuery(sbUpdate.ToString());
                }
                catch (Exception e)
                {
                    // An update failure is rewrapped so ImportTable sees the same exception type.
                    throw new ApplicationException(e.Message);
                }

            }
            catch (Exception e)
            {
                // Any other failure from the insert, a non-engine exception that BuildError
                // rethrew, is also turned into an ApplicationException.
                throw new ApplicationException(e.Message);
            }
        }

        /// <summary>
        /// Lets the user pick a .sql file and runs it; a cancelled dialog returns false.
        /// </summary>
        public bool ExecuteFile()
        {

            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "SQL files|*.sql|All Files|*.*";
            openFileDialog.FilterIndex = 1;

            if (openFileDialog.ShowDialog() != DialogResult.OK)
                return false;
            string fileName = openFileDialog.FileName;
            return ExecuteFile(fileName);
        }
        /// <summary>
        /// Runs a script as batches split on GO lines, each through ExecuteSQLNonQuery, so an open
        /// transaction applies. A failing batch does not stop the rest: its message is collected
        /// and the next batch runs. Returns true with a success message when nothing failed.
        /// </summary>
        public bool ExecuteFile(string sqlFileName)
        {
            Cursor.Current = Cursors.WaitCursor;
            StreamReader sr = File.OpenText(sqlFileName);
            string s;

            string sql = "";
            string errors = "";
            while ((s = sr.ReadLine()) != null)
            {
                // A line that is only GO, in any case and with any spaces around it, ends a batch.
                // Other lines are joined with a line break between them.
                if (s.Trim().ToUpper() == "GO")
                {
                    try
                    {
                        ExecuteSQLNonQuery(sql);
                    }
                    catch (Exception ex)
                    {
                        errors += ex.Message + NewLine;
                    }
                    sql = "";
                }
                else
                {
                    sql += s + NewLine;
                }
            }
            sr.Close();
            // Text after the last GO line runs as a final batch unless it is blank.
            if (sql.Trim() != "")
            {
                try
                {
                    ExecuteSQLNonQuery(sql);
                }
                catch (Exception ex)
                {
                    errors += ex.Message + NewLine;
                }
            }

            Cursor.Current = Cursors.Default;

            if (errors == "")
            {
                MessageBox.Show("SQL executed successfully.", TITLE, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }

            // Errors go to a text file beside the script, named by appending Errors.txt: data.sql
            // gives data.sqlErrors.txt.
            string errorFileName = sqlFileName + "Errors.txt";
            StreamWriter sw = File.CreateText(errorFileName);
            sw.Write(errors);
            sw.Close();
            MessageBox.Show("SQL executed with errors.\nView " + errorFileName + " for details.", TITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Closes and disposes the connection, ignoring any error while doing so, and always leaves
        /// _connection null, so calling it again or with no connection does nothing more.
        /// </summary>
        public void CloseDatabase()
        {
            if (_connection != null)
            {
                try
                {
                    if (_connection.State == ConnectionState.Open)
                        _connection.Close();
                    _connection.Dispose();
                }
                catch (Exception)
                { }
            }
            _connection = null;
        }

        #endregion

        #region Database Methods

        /// <summary>
        /// Starts a transaction on the open connection; until CommitTransaction or
        /// RollbackTransaction, SQLCommand, SPCommand, ExecuteSQLReader, ExecuteSQLScalar and
        /// ExecuteSQLNonQuery enlist their commands in it.
        /// </summary>
        public void BeginTransaction()
        {
            _transaction = _connection.BeginTransaction();
        }

        /// <summary>
        /// Both end the transaction and clear the field so a new one can begin; calling either with
        /// none open throws a NullReferenceException.
        /// </summary>
        public void CommitTransaction()
        {
            _transaction.Commit();
            _transaction.Dispose();
            _transaction = null;
        }

        public void RollbackTransaction()
        {
            _transaction.Rollback();
            _transaction.Dispose();
            _transaction = null;
        }

        /// <summary>
        /// Builds a text command on the current connection for the caller to add parameters to and
        /// run with the ExecuteSP methods; the caller owns it.
        /// </summary>
        public DbCommand SQLCommand(string sql)
        {
            DbCommand command = _connection.CreateCommand();
            command.CommandText = sql;
            command.CommandType = CommandType.Text;
            if (_transaction != null)
                command.Transaction = _transaction;
            return command;
        }

        /// <summary>
        /// Same as SQLCommand but with CommandType StoredProcedure.
        /// </summary>
        public DbCommand SPCommand(string sp)
        {
            DbCommand command = _connection.CreateCommand();
            command.CommandText = sp;
            command.CommandType = CommandType.StoredProcedure;
            if (_transaction != null)
                command.Transaction = _transaction;
            return command;
        }

        /// <summary>
        /// Adds a parameter whose type the provider infers from the value.
        /// </summary>
        public void AddParameter(DbCommand dbCommand, string name, object value)
        {
            DbParameter param = dbCommand.CreateParameter();
            param.ParameterName = name;
            param.Value = value;
            dbCommand.Parameters.Add(param);
        }
        /// <summary>
        /// Sets the DbType explicitly, for when the type can't come from the value, such as DBNull.
        /// </summary>
        public void AddParameter(DbCommand dbCommand, string name, DbType type, object value)
        {
            DbParameter param = dbCommand.CreateParameter();
            param.ParameterName = name;
            param.DbType = type;
            param.Value = value;
            dbCommand.Parameters.Add(param);
        }

        /// <summary>
        /// Builds a stored-procedure command by name and returns its reader; the command is
        /// disposed when this method returns.
        /// </summary>
        public DbDataReader ExecuteSPReader(string sp)
        {
            DbCommand command = SPCommand(sp);
            try
            {
                return command.ExecuteReader();
            }
            catch (Exception e)
            {
                throw BuildError(e, command);
            }
            finally
            {
                command.Dispose();
            }
        }

        /// <summary>
        /// The ExecuteSP methods that take a command run it as given and leave disposing it to the
        /// caller; engine errors come back through BuildError.
        /// </summary>
        public DbDataReader ExecuteSPReader(DbCommand command)
        {
            try
            {
                return command.ExecuteReader();
            }
            catch (Exception e)
            {
                throw BuildError(e, command);
            }
        }

        public object ExecuteSPScalar(DbCommand command)
        {
            try
            {
                return command.ExecuteScalar();
            }
            catch (Exception e)
            {
                throw BuildError(e, command);
            }
        }

        public void ExecuteSPNonQuery(DbCommand command)
        {
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                throw BuildError(e, command);
            }
        }

        /// <summary>
        /// Runs a query through a data adapter and returns the first table of a new DataSet.
        /// </summary>
        public DataTable ExecuteSQLTable(string sql)
        {
            DbCommand command = _connection.CreateCommand();
            command.CommandText = sql;
            DbDataAdapter adapter = CreateDataAdapter();
            adapter.SelectCommand = command;
            DataSet ds = new DataSet();
            adapter.Fill(ds);
            return ds.Tables[0];
        }

        /// <summary>
        /// Returns an open reader on the connection; the caller must close it, as Export does.
        /// </summary>
        public DbDataReader ExecuteSQLReader(string SQL)
        {
            DbCommand sqlCmd = _connection.CreateCommand();
            sqlCmd.CommandText = SQL;
            if (_transaction != null)
                sqlCmd.Transaction = _transaction;
            try
            {
                return sqlCmd.ExecuteReader();
            }
            catch (Exception e)
            {
                throw BuildError(e, sqlCmd);
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null when there are no rows; the command
        /// is disposed afterwards.
        /// </summary>
        public object ExecuteSQLScalar(string SQL)
        {
            DbCommand sqlCmd = _connection.CreateCommand();
            sqlCmd.CommandText = SQL;
            sqlCmd.CommandType = CommandType.Text;
            if (_transaction != null)
                sqlCmd.Transaction = _transaction;
            try
            {
                return sqlCmd.ExecuteScalar();
            }
            catch (Exception e)
            {
                throw BuildError(e, sqlCmd);
            }
            finally
            {
                sqlCmd.Dispose();
            }
         }

        /// <summary>
        /// Runs a statement with no result set; the command is disposed whether or not it fails.
        /// Engine errors become ApplicationException through BuildError, which ImportRow relies on.
        /// </summary>
        public void ExecuteSQLNonQuery(string SQL)
        {
            DbCommand command = _connection.CreateCommand();
            command.CommandText = SQL;
            command.CommandType = CommandType.Text;
            if (_transaction != null)
                command.Transaction = _transaction;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                throw BuildError(e, command);
            }
            finally
            {
                command.Dispose();
            }
        }

        /// <summary>
        /// Computes MAX(Id) + 1 over the table, so it needs an integer Id column: ids 5 and 9 give
        /// 10. With UserIdentityRange on, only ids above 1000000 count: ids 5 and 1000003 give
        /// 1000004, while 5 alone gives NULL and so 1000001. An empty table without the range gives
        /// 1.
        /// </summary>
        public int NextId(string TableName)
        {
            string sqlCmd = "SELECT MAX(Id) + 1 FROM " + TableName;
            if (_isUserIdentityRange)
                sqlCmd += " WHERE Id > 1000000";
            object result = ExecuteSQLScalar(sqlCmd);
            if (result == DBNull.Value)
            {
                if (_isUserIdentityRange)
                    return 1000001;
                return 1;
            }
            return System.Convert.ToInt32(result);
        }

        public int NewId()
        {
            string tsql = "SELECT @@IDENTITY";
            return int.Parse(ExecuteSQLScalar(tsql).ToString());
        }

        /// <summary>
        /// Without a table name the rows go into a table named default.
        /// </summary>
        public void FillTable(DataSet dbDataSet, string sql)
        {
            FillTable(dbDataSet, sql, "default");
        }
        public void FillTable(DataSet dbDataSet, string sql, string tableName)
        {
            DbCommand command = _connection.CreateCommand();
            command.CommandText = sql;
            FillTable(dbDataSet, command, tableName);
        }
        public void FillTable(DataSet dbDataSet, DbCommand command)
        {
            FillTable(dbDataSet, command, "default");
        }
        /// <summary>
        /// Fills the named table of the DataSet through the data adapter and disposes the command
        /// afterwards; engine errors come back through BuildError.
        /// </summary>
        public void FillTable(DataSet dbDataSet, DbCommand command, string tableName)
        {
            DbDataAdapter adapter = CreateDataAdapter();
            adapter.SelectCommand = command;
            if (dbDataSet == null)
                dbDataSet = new DataSet();
            try
            {
                adapter.Fill(dbDataSet, tableName);
            }
            catch (Exception e)
            {
                throw BuildError(e, command);
            }
            finally
            {
                command.Dispose();
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The single place that picks the adapter type for ExecuteSQLTable and FillTable.
        /// </summary>
        private DbDataAdapter CreateDataAdapter()
        {
            return new SqlCeDataAdapter();
        }

        #endregion

        /// <summary>
        /// Closes the connection; CloseDatabase checks for null, so the later finalizer call does
        /// nothing more.
        /// </summary>
        public void Dispose()
        {
            CloseDatabase();
        }
    }
}
