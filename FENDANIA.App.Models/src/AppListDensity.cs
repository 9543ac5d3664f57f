/*
 * Two densities an app list can be shown in.
 */
namespace FENDANIA.App.Models
{
    public enum AppListDensity
    {
        Comfortable,
        Compact
    }
}
