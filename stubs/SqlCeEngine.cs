// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe): creates and compacts the
// database file named in a connection string, a SQLite file.
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeEngine : IDisposable
    {
        private readonly string _connectionString;

        public SqlCeEngine(string connectionString)
        {
            _connectionString = connectionString;
        }

        public void CreateDatabase()
        {
            string fileName = SqlCeConnection.FileName(_connectionString);
            if (File.Exists(fileName))
                throw new SqlCeException("The database file already exists. [ Data Source = " + fileName + " ]", 0, null);
            SqliteConnection.CreateFile(fileName);
        }

        public void Shrink()
        {
            using (SqlCeConnection connection = new SqlCeConnection(_connectionString))
            {
                connection.Open();
                using (DbCommand vacuum = connection.CreateCommand())
                {
                    vacuum.CommandText = "VACUUM";
                    vacuum.ExecuteNonQuery();
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
