// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe) over SQLite: the exception
// that every failure of the stand-in comes out as. NativeError carries the codes that
// Brarira.Framework.Data switches on; other SQLite failures keep SQLite's own error code.
using System.Collections.Generic;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeException : DbException
    {
        internal const int FileNotFound = 25046;
        internal const int NotADatabase = 25017;

        private readonly int _nativeError;

        public SqlCeException(string message, int nativeError, Exception inner)
            : base(message, inner)
        {
            _nativeError = nativeError;
        }

        public int NativeError
        {
            get { return _nativeError; }
        }

        public IList<string> Errors
        {
            get { return new string[] { Message }; }
        }

        internal static SqlCeException From(SqliteException e)
        {
            switch (e.ErrorCode)
            {
                case SQLiteErrorCode.CantOpen:
                    return new SqlCeException(e.Message, FileNotFound, e);
                case SQLiteErrorCode.NotADatabase:
                case SQLiteErrorCode.Corrupt:
                    return new SqlCeException(e.Message, NotADatabase, e);
                default:
                    return new SqlCeException(e.Message, (int)e.ErrorCode, e);
            }
        }
    }
}
