/*
 * Builds asset folders as {licence base path}\{company code}\{asset type}, both values read from
 * the active licence, which must exist or the read throws.
 */
using System.IO;

namespace ERP.Domain.Components
{
    public static class DynaAssetsManager
    {
        public static string GetClientReportsPath() => _companyAssetsPath("Customer.Assets.Path", AssetType.Reports);
        public static string GetClientTemplatesPath() => _companyAssetsPath("Customer.Assets.Path", AssetType.Templates);
        /// <summary>
        /// WMS utilities take their base path from a separate licence key.
        /// </summary>
        public static string GetWMSUtilitiesPath() => _companyAssetsPath("Customer.Assets.WMSPath", AssetType.WmsUtilities);

        private static string _companyAssetsPath(string assetsPathKey, AssetType assetType) =>
            Path.Combine(ProductActivator.GetActiveLicenseData<string>(assetsPathKey), CustomizedCode.CompanyCode, assetType.ToString());
    }
}
