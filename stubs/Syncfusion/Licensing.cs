// Stands in for Syncfusion.Licensing (Syncfusion is not served here). The stand-in needs no
// licence: the key is kept and not checked.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    internal static string? LicenseKey { get; private set; }

    public static void RegisterLicense(string licenseKey) => LicenseKey = licenseKey;
}
