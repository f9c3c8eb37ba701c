/*
 * Asset kinds; each name is also the folder name in asset paths.
 */
namespace ERP.Domain.Components
{
    public enum AssetType
    {
        Reports,
        Templates,
        WmsUtilities
    }
}
