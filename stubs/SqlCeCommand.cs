// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe): a command run by SQLite.
// The SQL Server Compact forms that SQLite lacks are mapped before the text runs, and every SQLite
// failure comes out as SqlCeException.
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeCommand : DbCommand
    {
        private static readonly Regex IdentityInsert = new Regex(@"\bSET\s+IDENTITY_INSERT\s+(\[[^\]]*\]|\S+)\s+(ON|OFF)\b", RegexOptions.IgnoreCase);
        private static readonly Regex IdentityColumn = new Regex(@"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex Identity = new Regex(@"@@IDENTITY\b", RegexOptions.IgnoreCase);
        private static readonly Regex SchemaTables = new Regex(@"\bINFORMATION_SCHEMA\.TABLES\b", RegexOptions.IgnoreCase);
        private static readonly Regex BinaryOrText = new Regex(@"'(?:[^']|'')*'|\b0x([0-9A-Fa-f]*)\b");

        private readonly SqliteCommand _sqlite = new SqliteCommand();
        private SqlCeConnection _connection;
        private string _commandText = String.Empty;

        /// <summary>
        /// SQLite takes explicit ids as they are, so IDENTITY_INSERT becomes a statement that does
        /// nothing. An int IDENTITY column becomes SQLite's INTEGER, which numbers itself as the
        /// primary key, and @@IDENTITY is SQLite's last inserted row id. INFORMATION_SCHEMA.TABLES
        /// lists the user tables. A binary constant such as 0x01FF, outside text literals, becomes
        /// SQLite's X'01FF'.
        /// </summary>
        private static string Translate(string sql)
        {
            sql = BinaryOrText.Replace(sql, m => m.Groups[1].Success ? "X'" + m.Groups[1].Value + "'" : m.Value);
            sql = IdentityInsert.Replace(sql, "SELECT 0 WHERE 0");
            sql = IdentityColumn.Replace(sql, "INTEGER");
            sql = Identity.Replace(sql, "last_insert_rowid()");
            return SchemaTables.Replace(sql, "(SELECT name AS TABLE_NAME, 'TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\')");
        }

        public override string CommandText
        {
            get { return _commandText; }
            set { _commandText = value; }
        }

        public override int CommandTimeout
        {
            get { return _sqlite.CommandTimeout; }
            set { _sqlite.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return _sqlite.CommandType; }
            set { _sqlite.CommandType = value; }
        }

        public override bool DesignTimeVisible
        {
            get { return false; }
            set { }
        }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return _sqlite.UpdatedRowSource; }
            set { _sqlite.UpdatedRowSource = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set
            {
                _connection = (SqlCeConnection)value;
                _sqlite.Connection = _connection == null ? null : _connection.Sqlite;
            }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return _sqlite.Parameters; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return _sqlite.Transaction; }
            set { _sqlite.Transaction = (SqliteTransaction)value; }
        }

        public override void Cancel()
        {
            _sqlite.Cancel();
        }

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return _sqlite.CreateParameter();
        }

        private T Run<T>(Func<T> execute)
        {
            try
            {
                _sqlite.CommandText = Translate(_commandText);
                return execute();
            }
            catch (SqliteException e)
            {
                throw SqlCeException.From(e);
            }
        }

        public override int ExecuteNonQuery()
        {
            return Run(_sqlite.ExecuteNonQuery);
        }

        public override object ExecuteScalar()
        {
            return Run(_sqlite.ExecuteScalar);
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return Run(() => _sqlite.ExecuteReader(behavior));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _sqlite.Dispose();
            base.Dispose(disposing);
        }
    }
}
