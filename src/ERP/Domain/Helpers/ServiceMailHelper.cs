/*
 * Builds a mail service from the ServiceMail settings; without a host it returns false with a null
 * service, and a missing port reads as 0.
 */
using ERP.Domain.Components;

namespace ERP.Domain.Helpers
{
    public static class ServiceMailHelper
    {
        public static bool TryGetServiceMailService(out ServiceMailService service)
        {
            service = null;
            var host = AppSettings.GetValue<string>("ServiceMail.Host");
            if (string.IsNullOrEmpty(host)) return false;
            // The other settings are not checked; missing ones pass through as null.
            service = new ServiceMailService(
                host,
                AppSettings.GetValue<int>("ServiceMail.Port"),
                AppSettings.GetValue<string>("ServiceMail.User"),
                AppSettings.GetValue<string>("ServiceMail.Password"),
                AppSettings.GetValue<string>("ServiceMail.From"));
            return true;
        }
    }
}
