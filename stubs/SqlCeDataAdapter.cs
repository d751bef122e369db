// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe): fills tables through the
// SelectCommand, a SqlCeCommand; DbDataAdapter does the work.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    public class SqlCeDataAdapter : DbDataAdapter
    {
    }
}
