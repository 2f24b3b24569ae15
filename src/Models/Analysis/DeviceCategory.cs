/*
 * Five device kinds with fixed integer values, Unknown being 4.
 */
namespace GartaTro.UI.Models.Analysis
{
    public enum DeviceCategory
    {
        SmartPhone = 0,
        FeaturePhone = 1,
        Tablet = 2,
        ModemM2M = 3,
        Unknown = 4
    }
}
