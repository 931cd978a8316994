/*
 * Extends the generic license manager for the application's license type with cloud, office and
 * demo flags, plus a LicenseAttribute for each of those three.
 */
using LorroMex.Core.Licensing;
using Secretariat.Core.Licensing;

namespace Secretariat.Core.Model
{
    public interface ICylefenLicenseManager : ILicenseManager<CylefenLicense>
    {
        bool HasCloudAccess { get; }

        bool IsOfficeLicense { get; }

        bool IsDemoLicense { get; }

        LicenseAttribute CloudAttribute { get; }

        LicenseAttribute OfficeAttribute { get; }

        LicenseAttribute DemoAttribute { get; }
    }
}
