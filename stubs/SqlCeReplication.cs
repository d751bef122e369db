// Plain stand-in for SQL Server Compact merge replication (System.Data.SqlServerCe): no SQL Server
// publisher and no IIS agent can be had here, so Synchronize checks its settings and the
// subscriber's database file and exchanges no rows.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    public enum AddOption
    {
        CreateDatabase
    }

    public class SqlCeReplication : IDisposable
    {
        private readonly string _internetUrl;
        private readonly string _publisher;
        private readonly string _publication;
        private readonly string _subscriber;
        private readonly string _subscriberConnectionString;

        public SqlCeReplication(string internetUrl, string internetLogin, string internetPassword, string publisher, string publisherDatabase,
            string publisherLogin, string publisherPassword, string publication, string subscriber, string subscriberConnectionString)
        {
            _internetUrl = internetUrl;
            _publisher = publisher;
            _publication = publication;
            _subscriber = subscriber;
            _subscriberConnectionString = subscriberConnectionString;
        }

        public void AddSubscription(AddOption addOption)
        {
            using (SqlCeEngine engine = new SqlCeEngine(_subscriberConnectionString))
                engine.CreateDatabase();
        }

        public void Synchronize()
        {
            Require(_internetUrl, "InternetUrl");
            Require(_publisher, "Publisher");
            Require(_publication, "Publication");
            Require(_subscriber, "Subscriber");
            using (DbConnection subscriber = new SqlCeConnection(_subscriberConnectionString))
                subscriber.Open();
        }

        private static void Require(string value, string name)
        {
            if (String.IsNullOrEmpty(value))
                throw new SqlCeException("A required property is not set. [ " + name + " ]", 0, null);
        }

        public void Dispose()
        {
        }
    }
}
