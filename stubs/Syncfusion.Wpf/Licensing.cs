// Stand-in for the Syncfusion WPF grid, which is not served: only the members the project calls.
// Registration hands a licence key to the Syncfusion controls; the stand-in controls check no licence, so the
// call is accepted and the key is not looked at.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
