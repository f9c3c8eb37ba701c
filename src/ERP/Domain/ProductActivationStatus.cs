/*
 * Outcome of ActivateLicense: every failure, exceptions included, maps to Failed.
 */
namespace ERP.Domain
{
    public enum ProductActivationStatus
    {
        Activated,
        Failed
    }
}
