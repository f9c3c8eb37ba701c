/*
 * Checks DatabaseContextManager against the test configuration. Before each test the SyncServer
 * connection is selected. The tests then check that choice and the catalog allow-list. They also
 * check that a built connection string keeps the selected server and user but carries the given
 * database's catalog.
 */
using System.Configuration;
using System.Data.SqlClient;
using ERP.Database.Authentication;
using ERP.Domain.Helpers;
using Xunit;

namespace PrileRen.Tests
{
    public class DatabaseContextManagerTests
    {
        public DatabaseContextManagerTests()
        {
            // xUnit makes a new instance per test, so every test starts with SyncServer selected.
            DatabaseContextManager.SetSyncServerConnectionString();
        }

        [Fact]
        public void SetSyncServerConnectionString_SelectsSyncServer()
        {
            Assert.Equal(
                ConfigurationManager.ConnectionStrings["SyncServer"].ConnectionString,
                DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString);
        }

        [Fact]
        public void IsCatalogAllowed_OnlyForConfiguredCatalogs()
        {
            // CustomerDb passes; OtherDb stands for a catalog the configuration doesn't list.
            Assert.True(DatabaseContextManager.IsCatalogAllowed("CustomerDb"));
            Assert.False(DatabaseContextManager.IsCatalogAllowed("OtherDb"));
        }

        [Fact]
        public void BuildSqlConnectionString_KeepsTheSyncServerAndSetsTheCatalog()
        {
            var builder = new SqlConnectionStringBuilder(DatabaseContextManager.BuildSqlConnectionString(new Database { CatalogName = "CustomerDb" }));

            // Server and user must match those of the selected SyncServer connection; only the
            // catalog changes.
            Assert.Equal("sql.test", builder.DataSource);
            Assert.Equal("prileren", builder.UserID);
            Assert.Equal("CustomerDb", builder.InitialCatalog);
        }
    }
}
