/*
 * Builds addresses from the configured domain and ring: product downloads as
 * {Domain}/products/{product}/{Ring}/latest, customer assets as
 * {Domain}/customers/{code}/{kind}/{clientPath}.
 */
using System;
using System.Configuration;

namespace ERP.Domain
{
    /// <summary>
    /// The control panel's addresses: the products under their ring, the customer assets under the customer code.
    /// </summary>
    public static class ApplicationUpdatesStringsManager
    {
        public static string Domain => ConfigurationManager.AppSettings["ApplicationUpdates.Domain"];
        /// <summary>
        /// A missing ring setting means stable; IsBeta matches only the exact lowercase text beta.
        /// </summary>
        public static string Ring => ConfigurationManager.AppSettings["ApplicationUpdates.Ring"] ?? "stable";
        public static bool IsBeta => Ring == "beta";
        public static string DataDirectory => ApplicationUpdatesManager.DataDirectory;

        public static string DownloadLatestVersion => _product("client");
        public static string DownloadWMSLatestVersion => _product("wms");
        public static string DownloadMTLatestVersion => _product("mt");
        /// <summary>
        /// The product key is escaped and sent as a query string after the update manager's latest
        /// address.
        /// </summary>
        public static string DownloadUMLatestVersion(string productKey) => $"{_product("update-manager")}?productKey={Uri.EscapeDataString(productKey)}";
        public static string DownloadSqlUpdates => _product("sql-updates");
        public static string DownloadViewsAndFunctions => _product("views-and-functions");

        public static string GetCustomerAssets(string customerCode, string clientPath) => _customer(customerCode, "assets", clientPath);
        public static string GetCustomerSharedAssets(string customerCode, string clientPath) => _customer(customerCode, "shared-assets", clientPath);

        private static string _product(string product) => $"{Domain}/products/{product}/{Ring}/latest";
        /// <summary>
        /// Only the customer code is escaped; clientPath goes in as is, so slashes in it add path
        /// segments.
        /// </summary>
        private static string _customer(string customerCode, string assets, string clientPath) => $"{Domain}/customers/{Uri.EscapeDataString(customerCode)}/{assets}/{clientPath}";
    }
}
