using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Brarira.Framework.Tests
{
    public class DataTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "Brarira" + Guid.NewGuid().ToString("N"));
        private readonly Data _data = new Data();

        public DataTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            _data.Dispose();
            Directory.Delete(_folder, true);
        }

        private string InFolder(string fileName)
        {
            return Path.Combine(_folder, fileName);
        }

        private void CreateCustomers(string idType = "int PRIMARY KEY")
        {
            Assert.True(_data.CreateDatabase(InFolder("Test.sdf")));
            _data.ExecuteSQLNonQuery("CREATE TABLE Customer (Id " + idType + ", Name nvarchar(50) NOT NULL)");
        }

        private int Count(string table)
        {
            return Convert.ToInt32(_data.ExecuteSQLScalar("SELECT COUNT(*) FROM " + table));
        }

        [Fact]
        public void CreatedDatabaseOpensAgainAfterDispose()
        {
            Assert.True(_data.CreateDatabase(InFolder("Test.sdf"), "secret"));
            _data.ExecuteSQLNonQuery("CREATE TABLE Customer (Id int PRIMARY KEY, Name nvarchar(50))");
            _data.ExecuteSQLNonQuery("INSERT INTO Customer VALUES (1, 'Ann')");
            _data.Dispose();

            Assert.True(_data.OpenDatabase());
            Assert.Equal("Ann", _data.ExecuteSQLScalar("SELECT Name FROM Customer"));
        }

        [Fact]
        public void OpenDatabaseOnMissingFileOffersAnotherAndCancelReturnsFalse()
        {
            using (new Dialogs(Dialogs.Message, Dialogs.Press("OK"), "Open", Dialogs.Press("Cancel")))
                Assert.False(_data.OpenDatabase(InFolder("Missing.sdf")));
        }

        [Fact]
        public void OpenDatabaseOnFileThatIsNoDatabaseOffersRepair()
        {
            File.WriteAllText(InFolder("Text.sdf"), "This is no database, only a line of text that fills more than a header.");
            using (new Dialogs(Dialogs.Message, Dialogs.Press("Yes"), Dialogs.Message, Dialogs.Press("OK")))
                Assert.False(_data.OpenDatabase(InFolder("Text.sdf")));
        }

        [Fact]
        public void CompactDatabaseReopensIt()
        {
            CreateCustomers();
            _data.ExecuteSQLNonQuery("INSERT INTO Customer VALUES (1, 'Ann')");
            using (new Dialogs(Dialogs.Message, Dialogs.Press("OK")))
                Assert.True(_data.CompactDatabase());
            Assert.Equal(1, Count("Customer"));
        }

        [Fact]
        public void RunsSqlAndReadsResults()
        {
            CreateCustomers();
            _data.ExecuteSQLNonQuery("INSERT INTO Customer VALUES (1, 'Ann')");
            _data.ExecuteSQLNonQuery("INSERT INTO Customer VALUES (2, 'Bob')");

            Assert.Equal(2, Count("Customer"));
            using (DbDataReader reader = _data.ExecuteSQLReader("SELECT Name FROM Customer ORDER BY Id"))
            {
                Assert.True(reader.Read());
                Assert.Equal("Ann", reader.GetString(0));
            }
            Assert.Equal("Bob", _data.ExecuteSQLTable("SELECT * FROM Customer ORDER BY Id").Rows[1]["Name"]);
            DataSet dataSet = new DataSet();
            _data.FillTable(dataSet, "SELECT * FROM Customer", "Customer");
            Assert.Equal(2, dataSet.Tables["Customer"].Rows.Count);
        }

        [Fact]
        public void CommandsTakeParameters()
        {
            CreateCustomers();
            DbCommand insert = _data.SQLCommand("INSERT INTO Customer (Id, Name) VALUES (@Id, @Name)");
            _data.AddParameter(insert, "@Id", 7);
            _data.AddParameter(insert, "@Name", DbType.String, "O'Neil");
            _data.ExecuteSPNonQuery(insert);

            DbCommand select = _data.SQLCommand("SELECT Name FROM Customer WHERE Id = @Id");
            _data.AddParameter(select, "@Id", 7);
            Assert.Equal("O'Neil", _data.ExecuteSPScalar(select));
        }

        [Fact]
        public void FailingStatementComesBackWithItsSql()
        {
            CreateCustomers();
            ApplicationException e = Assert.Throws<ApplicationException>(() => _data.ExecuteSQLNonQuery("INSERT INTO Nowhere VALUES (1)"));
            Assert.Contains("SQL: INSERT INTO Nowhere VALUES (1)", e.Message);
        }

        [Fact]
        public void TransactionsRollBackAndCommit()
        {
            CreateCustomers();
            _data.BeginTransaction();
            _data.ExecuteSQLNonQuery("INSERT INTO Customer VALUES (1, 'Ann')");
            _data.RollbackTransaction();
            Assert.Equal(0, Count("Customer"));

            _data.BeginTransaction();
            _data.ExecuteSQLNonQuery("INSERT INTO Customer VALUES (2, 'Bob')");
            _data.CommitTransaction();
            Assert.Equal(1, Count("Customer"));
        }

        [Fact]
        public void NextIdInAndOutOfTheUserRangeAndNewIdAfterInsert()
        {
            CreateCustomers("int IDENTITY(1,1) PRIMARY KEY");
            Assert.Equal(1, _data.NextId("Customer"));
            _data.UserIdentityRange = true;
            Assert.Equal(1000001, _data.NextId("Customer"));

            _data.ExecuteSQLNonQuery("INSERT INTO Customer (Name) VALUES ('Ann')");
            Assert.Equal(1, _data.NewId());
            _data.ExecuteSQLNonQuery("INSERT INTO Customer (Id, Name) VALUES (1000005, 'Bob')");
            Assert.Equal(1000006, _data.NextId("Customer"));
            _data.ExecuteSQLNonQuery("DELETE FROM Customer WHERE Id = 1000005");
            _data.UserIdentityRange = false;
            Assert.Equal(2, _data.NextId("Customer"));
        }

        [Fact]
        public void ExecuteFileRunsEveryBatchAndWritesTheErrors()
        {
            CreateCustomers();
            string script = InFolder("Script.sql");
            File.WriteAllLines(script, new[]
            {
                "-- Customers", "INSERT INTO Customer", "VALUES (1, 'Ann')", "GO",
                "INSERT INTO Nowhere VALUES (1)", "  go  ",
                "UPDATE Customer", "SET Name = 'Bob'", "WHERE Id = 1"
            });
            using (new Dialogs(Dialogs.Message, Dialogs.Press("OK")))
                Assert.False(_data.ExecuteFile(script));

            Assert.Equal("Bob", _data.ExecuteSQLScalar("SELECT Name FROM Customer WHERE Id = 1"));
            string errors = File.ReadAllText(script + "Errors.txt");
            Assert.Contains("Nowhere", errors);
            Assert.DoesNotContain("Customer", errors);
        }

        private static Action<Form> ChooseTables(ExportFormat format, string fileName)
        {
            return form =>
            {
                Dialogs.Find<ComboBox>(form, "Format").SelectedIndex = (int)format;
                CheckedListBox tables = Dialogs.Find<CheckedListBox>(form, "Tables");
                tables.SetItemChecked(tables.Items.IndexOf("Customer"), true);
                Dialogs.Find<TextBox>(form, "FileName").Text = fileName;
                Dialogs.Find<Button>(form, "OK").PerformClick();
            };
        }

        [Theory]
        [InlineData(ExportFormat.Sql)]
        [InlineData(ExportFormat.Csv)]
        [InlineData(ExportFormat.Xml)]
        public void ExportedRowsImportUnchanged(ExportFormat format)
        {
            Assert.True(_data.CreateDatabase(InFolder("Test.sdf")));
            _data.ExecuteSQLNonQuery("CREATE TABLE Orders (Id int PRIMARY KEY)");
            _data.ExecuteSQLNonQuery("CREATE TABLE Customer (Id int IDENTITY(1,1) PRIMARY KEY, Name nvarchar(50), Joined datetime, Active bit, Rating float, Balance money, Stock tinyint, Visits bigint, Code uniqueidentifier)");
            _data.ExecuteSQLNonQuery("INSERT INTO Customer VALUES (1, 'O''Neil', '2024-01-02 09:30:00', 1, 2.5, 12.34, 7, 9000000000, '1b4e28ba-2fa1-11d2-883f-0016d3cca427')");
            _data.ExecuteSQLNonQuery("INSERT INTO Customer VALUES (2, 'Smith, Ann', NULL, 0, -1.25, 0, NULL, NULL, NULL)");
            _data.ExecuteSQLNonQuery("INSERT INTO Customer VALUES (3, 'Zoë \"Jo\" Lee', '2023-12-31 23:59:59', 1, 100, 99.99, 0, -1, NULL)");
            _data.ExecuteSQLNonQuery("INSERT INTO Customer (Id, Name) VALUES (4, '')");
            // CSV carries text alone, so binary data goes through SQL and XML only.
            if (format != ExportFormat.Csv)
            {
                _data.ExecuteSQLNonQuery("ALTER TABLE Customer ADD Photo varbinary(4)");
                _data.ExecuteSQLNonQuery("UPDATE Customer SET Photo = 0x01FF WHERE Id = 1");
            }
            DataTable before = _data.ExecuteSQLTable("SELECT * FROM Customer ORDER BY Id");
            // An empty text is written as NULL, as a missing one is.
            before.Rows[3]["Name"] = DBNull.Value;
            string fileName = InFolder("Customer." + format);

            using (new Dialogs("Export", ChooseTables(format, fileName), Dialogs.Message, Dialogs.Press("OK")))
                Assert.True(_data.Export());
            _data.ExecuteSQLNonQuery("DELETE FROM Customer");
            using (new Dialogs("Import", ChooseTables(format, fileName), Dialogs.Message, Dialogs.Press("OK")))
                Assert.True(_data.Import());

            DataTable after = _data.ExecuteSQLTable("SELECT * FROM Customer ORDER BY Id");
            Assert.Equal(before.Rows.Count, after.Rows.Count);
            for (int i = 0; i < before.Rows.Count; i++)
                Assert.Equal(before.Rows[i].ItemArray, after.Rows[i].ItemArray);
        }

        [Fact]
        public void ExportWithoutFileNameStaysOpenAndCancelWritesNothing()
        {
            CreateCustomers();
            using (new Dialogs("Export", Dialogs.Press("OK"), "Export", Dialogs.Press("OK"), "Export", Dialogs.Press("Cancel")))
                Assert.False(_data.Export());
            Assert.Equal(new[] { InFolder("Test.sdf") }, Directory.GetFiles(_folder));
        }

        [Fact]
        public void ImportTableUpdatesExistingKeysAndAsksWhetherToGoOn()
        {
            CreateCustomers();
            _data.ExecuteSQLNonQuery("INSERT INTO Customer VALUES (1, 'Ann')");
            DataTable customers = new DataTable("Customer");
            customers.Columns.Add("Id", typeof(int));
            customers.Columns.Add("Name", typeof(string));
            customers.Rows.Add(1, "Bob");
            customers.Rows.Add(1, null);
            customers.Rows.Add(2, "Cy");

            _data.ExecuteSQLNonQuery("CREATE TABLE Tag (Code uniqueidentifier PRIMARY KEY, Name nvarchar(50))");
            DataTable tags = new DataTable("Tag");
            tags.Columns.Add("Code", typeof(Guid));
            tags.Columns.Add("Name", typeof(string));
            Guid code = Guid.NewGuid();
            tags.Rows.Add(code, "Old");
            tags.Rows.Add(code, "New");

            using (new Dialogs(Dialogs.Message, Dialogs.Press("Yes")))
            {
                _data.ImportTable(customers);
                _data.ImportTable(tags);
            }
            Assert.Equal("Bob", _data.ExecuteSQLScalar("SELECT Name FROM Customer WHERE Id = 1"));
            Assert.Equal("Cy", _data.ExecuteSQLScalar("SELECT Name FROM Customer WHERE Id = 2"));
            Assert.Equal("New", _data.ExecuteSQLScalar("SELECT Name FROM Tag"));
        }

        private static Action<Form> Replicate(string internetUrl, bool isNew)
        {
            return form =>
            {
                Dialogs.Find<TextBox>(form, "IpAddress").Text = internetUrl;
                Dialogs.Find<TextBox>(form, "SqlServer").Text = "localhost";
                Dialogs.Find<TextBox>(form, "Publication").Text = "Customers";
                Dialogs.Find<TextBox>(form, "Subscription").Text = "Shop";
                Dialogs.Find<CheckBox>(form, "IsNew").Checked = isNew;
                Dialogs.Find<Button>(form, "OK").PerformClick();
            };
        }

        [Fact]
        public void SynchroniseNewSubscriptionCreatesTheChosenFile()
        {
            string fileName = InFolder("Subscriber.sdf");
            using (new Dialogs("Synchronise", Replicate("http://localhost/sync", true), "Save As", Dialogs.ChooseFile(fileName)))
                Assert.True(_data.SynchroniseDatabase());
            Assert.True(File.Exists(fileName));
        }

        [Fact]
        public void SynchroniseReopensTheOpenDatabase()
        {
            CreateCustomers();
            using (new Dialogs("Synchronise", Replicate("http://localhost/sync", false)))
                Assert.True(_data.SynchroniseDatabase());
            Assert.Equal(0, Count("Customer"));
        }

        [Fact]
        public void SynchroniseWithoutInternetUrlShowsTheError()
        {
            CreateCustomers();
            using (new Dialogs("Synchronise", Replicate("", false), Dialogs.Message, Dialogs.Press("OK")))
                Assert.False(_data.SynchroniseDatabase());
        }

        [Fact]
        public void ValueHelpersWriteLiteralsAndMarkNulls()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fi-FI");
            try
            {
                Assert.Equal("3.5", Data.SQLNumber(3.5));
                Assert.Equal("'2024-01-02 09:30:00'", Data.SQLDate(new DateTime(2024, 1, 2, 9, 30, 0)));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            Assert.Equal("'It''s'", Data.SQLString("It's"));
            Assert.Equal("NULL", Data.SQLString(""));
            Assert.Equal("NULL", Data.SQLDate(Data.DBDate(DBNull.Value)));
            Assert.Equal("1", Data.SQLBoolean(true));
            Assert.Equal("", Data.DBString(DBNull.Value));
            Assert.Equal(-1, Data.DBIdentity(DBNull.Value));
            Assert.Equal(int.MinValue, Data.DBInt32(DBNull.Value));
            Assert.Equal(double.MinValue, Data.DBDouble(DBNull.Value));
            Assert.False(Data.DBBool(DBNull.Value));
        }
    }
}
