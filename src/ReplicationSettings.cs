/*
 * Holds replication settings as public mutable fields, with no methods or checks.
 */
using System.Data.SqlClient;

namespace Brarira.Framework
{
	public class ReplicationSettings
	{
		public string IpAddress;
		/// <summary>
		/// Only these two default to empty strings; the other strings start null and IsNew starts
		/// false.
		/// </summary>
		public string IpUserid="";
		public string IpPassword="";
		public string SqlServer;
		public string SqlDatabase;
		public string SqlUserid;
		public string SqlPassword;
		public string Publication;
		public string Subscription;
		public bool IsNew;
		public string DBPassword;
	}
}
