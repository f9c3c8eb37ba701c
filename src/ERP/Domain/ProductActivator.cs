/*
 * Activates and reads the product licence. ActivateLicense fetches the licence for a product code
 * and writes it, with a product-code file, to two folders. Every read parses both files beside the
 * executable again and accepts the licence only when their codes agree.
 */
using System;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ERP.Domain
{
    /// <summary>
    /// The licence is the control panel's answer for a product code, kept with the product code beside it.
    /// </summary>
    public static class ProductActivator
    {
        private const string LicenseFileName = "Jalvovik.license";
        private const string ProductCodeFileName = "Jalvovik.json";

        /// <summary>
        /// Lies in a ProductActivation folder under the executable's folder; the product-code file
        /// sits beside it.
        /// </summary>
        public static string LicenseFilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProductActivation", LicenseFileName);

        private static string _productCodeFilePath => Path.Combine(Path.GetDirectoryName(LicenseFilePath), ProductCodeFileName);

        public static bool HasActiveLicense() => HasActiveLicense(out _);

        public static bool HasActiveLicense(out string productCode) => _readActiveLicense(out productCode) != null;

        public static ProductActivationStatus ActivateLicense(string productCode)
        {
            // A null or empty code fails without a network call.
            if (string.IsNullOrEmpty(productCode)) return ProductActivationStatus.Failed;
            try
            {
                using var client = new HttpClient();
                using var response = client.GetAsync($"{ApplicationUpdatesStringsManager.Domain}/licenses/{Uri.EscapeDataString(productCode)}").GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode) return ProductActivationStatus.Failed;
                var license = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // The answer must name the requested code exactly, case included, or nothing is
                // written.
                if ((string)JObject.Parse(license)["ProductCode"] != productCode) return ProductActivationStatus.Failed;

                var productCodeFile = JsonConvert.SerializeObject(new { ProductCode = productCode });
                // The same two files go beside the executable and under DataDirectory; only the
                // first copy is read back here.
                foreach (var folder in new[] { Path.GetDirectoryName(LicenseFilePath), Path.Combine(ApplicationUpdatesManager.DataDirectory, "ProductActivation") })
                {
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(Path.Combine(folder, LicenseFileName), license);
                    File.WriteAllText(Path.Combine(folder, ProductCodeFileName), productCodeFile);
                }
                return ProductActivationStatus.Activated;
            }
            catch (Exception)
            {
                // Network, HTTP, JSON and file errors all end here as Failed.
                return ProductActivationStatus.Failed;
            }
        }

        public static T GetActiveLicenseData<T>(string key)
        {
            var license = _readActiveLicense(out _) ?? throw new InvalidOperationException("no active license");
            var value = license[key];
            // A missing key yields default(T); without an active licence this throws
            // InvalidOperationException.
            return value == null ? default : value.ToObject<T>();
        }

        /// <summary>
        /// The licence when both files exist and name the same product code, else null.
        /// </summary>
        private static JObject _readActiveLicense(out string productCode)
        {
            productCode = null;
            if (!File.Exists(LicenseFilePath) || !File.Exists(_productCodeFilePath)) return null;
            var license = JObject.Parse(File.ReadAllText(LicenseFilePath));
            var code = (string)JObject.Parse(File.ReadAllText(_productCodeFilePath))["ProductCode"];
            // An empty code, or one that differs from the licence's, counts as no licence.
            if (string.IsNullOrEmpty(code) || code != (string)license["ProductCode"]) return null;
            productCode = code;
            return license;
        }
    }
}
