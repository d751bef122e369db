// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe): a connection to a database
// file, kept by SQLite through Mono.Data.Sqlite. The SQLite here has no encryption, so a password
// (Password, or SSCE:Database Password in replication) is accepted and not enforced: the file is
// readable without it.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : DbConnection
    {
        private readonly SqliteConnection _sqlite = new SqliteConnection();
        private string _connectionString;

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        internal SqliteConnection Sqlite
        {
            get { return _sqlite; }
        }

        /// <summary>
        /// The file named by Data Source in a connection string.
        /// </summary>
        internal static string FileName(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            object fileName;
            builder.TryGetValue("Data Source", out fileName);
            return fileName as string ?? String.Empty;
        }

        public override string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                _connectionString = value;
                DbConnectionStringBuilder sqlite = new DbConnectionStringBuilder();
                sqlite["Data Source"] = FileName(value);
                sqlite["FailIfMissing"] = "True";
                _sqlite.ConnectionString = sqlite.ConnectionString;
            }
        }

        public override string DataSource
        {
            get { return FileName(_connectionString); }
        }

        public override string Database
        {
            get { return DataSource; }
        }

        public override string ServerVersion
        {
            get { return _sqlite.ServerVersion; }
        }

        public override ConnectionState State
        {
            get { return _sqlite.State; }
        }

        public override void Open()
        {
            try
            {
                _sqlite.Open();
                // SQLite opens any file; the first read tells whether it holds a database.
                using (SqliteCommand check = _sqlite.CreateCommand())
                {
                    check.CommandText = "SELECT COUNT(*) FROM sqlite_master";
                    check.ExecuteScalar();
                }
            }
            catch (SqliteException e)
            {
                _sqlite.Close();
                throw SqlCeException.From(e);
            }
        }

        public override void Close()
        {
            _sqlite.Close();
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return _sqlite.BeginTransaction();
        }

        protected override DbCommand CreateDbCommand()
        {
            SqlCeCommand command = new SqlCeCommand();
            command.Connection = this;
            return command;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _sqlite.Dispose();
            base.Dispose(disposing);
        }
    }
}
