/*
 * DynaSync counts as enabled only when its setting reads True; a missing setting means false.
 */
using ERP.Domain.Components;

namespace ERP.Domain.DynaSync
{
    public static class DynaSyncUtils
    {
        public static bool IsEnabled => AppSettings.GetValue<bool>("DynaSync.IsEnabled");
    }
}
