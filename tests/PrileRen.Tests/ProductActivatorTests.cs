/*
 * Checks ProductActivator on a machine with no license. No license is reported active, and asking
 * for license data throws InvalidOperationException. Activating with an empty or refused code
 * fails and writes no license file.
 */
using System;
using System.IO;
using ERP.Domain;
using Xunit;

namespace PrileRen.Tests
{
    public class ProductActivatorTests
    {
        [Fact]
        public void WithoutLicenseFiles_NoLicenseIsActiveAndItsDataIsRefused()
        {
            Assert.False(ProductActivator.HasActiveLicense());
            // The out overload must agree with the plain one and give a null product code.
            Assert.False(ProductActivator.HasActiveLicense(out var productCode));
            Assert.Null(productCode);
            Assert.Throws<InvalidOperationException>(() => ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("PRODUCT-CODE-1")]
        public void ActivateLicense_EmptyOrRefusedCode_FailsAndLeavesNoLicense(string productCode)
        {
            Assert.Equal(ProductActivationStatus.Failed, ProductActivator.ActivateLicense(productCode));

            Assert.False(File.Exists(ProductActivator.LicenseFilePath));
            Assert.False(ProductActivator.HasActiveLicense());
        }
    }
}
