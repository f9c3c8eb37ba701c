/*
 * The company code from the active licence; reading it throws without one.
 */
namespace ERP.Domain
{
    public static class CustomizedCode
    {
        public static string CompanyCode => ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode");
    }
}
