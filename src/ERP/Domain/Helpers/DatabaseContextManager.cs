/*
 * Keeps one shared ConnectionStringsManager. SetSyncServerConnectionString reloads it from the
 * configuration and selects the SyncServer entry, which BuildSqlConnectionString then points at a
 * catalog. IsCatalogAllowed checks a catalog against every configured string.
 */
using System;
using System.Configuration;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using ERP.Domain.DatabaseContextManager;

namespace ERP.Domain.Helpers
{
    public static class DatabaseContextManager
    {
        private const string SyncServer = "SyncServer";

        public static ConnectionStringsManager ConnectionStringsManager { get; } = new();

        public static void SetSyncServerConnectionString()
        {
            // The section may have been replaced by the customer assets since the start.
            ConfigurationManager.RefreshSection("connectionStrings");
            // Cleared first so that names removed from the configuration do not linger.
            ConnectionStringsManager.ConnectionStrings.Clear();
            foreach (ConnectionStringSettings settings in ConfigurationManager.ConnectionStrings)
            {
                ConnectionStringsManager.ConnectionStrings[settings.Name] = settings.ConnectionString;
            }
            ConnectionStringsManager.ConnectionStrings.TryGetValue(SyncServer, out var syncServer);
            // Without a SyncServer entry the selection becomes null.
            ConnectionStringsManager.SelectedConnectionString = syncServer;
        }

        public static string BuildSqlConnectionString(ERP.Database.Authentication.Database database)
        {
            // Throws KeyNotFoundException unless SyncServer was loaded; only the catalog changes,
            // and the server and credentials are kept.
            return new SqlConnectionStringBuilder(ConnectionStringsManager.ConnectionStrings[SyncServer])
            {
                InitialCatalog = database.CatalogName
            }.ConnectionString;
        }

        /// <summary>
        /// The builder matches keys case-insensitively, and catalogs are compared ignoring case, so
        /// "Server=s;Database=Sales" allows "sales" as well as "Sales".
        /// </summary>
        public static bool IsCatalogAllowed(string catalogName)
        {
            // Read with the general builder: not every configured connection string is for SQL Server.
            return ConnectionStringsManager.ConnectionStrings.Values
                .Select(connectionString => new DbConnectionStringBuilder { ConnectionString = connectionString })
                .Any(builder => (builder.TryGetValue("Initial Catalog", out var catalog) || builder.TryGetValue("Database", out catalog))
                    && string.Equals(catalog as string, catalogName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
