/*
 * Answers feature questions about the current Cylefen license by checking its named "cloud",
 * "office" and "demo" attributes through the base LicenseManager's GetAttribute, HasAttribute and
 * IsValid. Loading, storing and validating the license are left to the service, provider and
 * registration objects passed to the base constructor.
 */
using LorroMex.Core.Licensing;
using LorroMex.Logging;
using Secretariat.Core.Model;

namespace Secretariat.Core.Licensing
{
	public class CylefenLicenseManager : LicenseManager<CylefenLicense>, ICylefenLicenseManager
	{
		public const string CloudAttributeName = "cloud";
		public const string OfficeAttributeName = "office";
		public const string DemoAttributeName = "demo";

		public CylefenLicenseManager(
			ILicenseService licenseService,
			ILicenseProvider<CylefenLicense> licenseProvider,
			IRegistrationProvider registrationProvider,
			ILogger logger )
			: base( licenseService, licenseProvider, registrationProvider, logger )
		{
		}

		public bool HasCloudAccess
		{
			get
			{
				var cloudAttribute = GetAttribute( CloudAttributeName );
				// Both a missing attribute and an expired one count as no cloud access.
				return cloudAttribute != null && !cloudAttribute.IsExpired;
			}
		}

		/// <summary>
		/// An invalid license also counts as an office license. So this is true either when IsValid
		/// is false or when the "office" attribute is present, expired or not.
		/// </summary>
		public bool IsOfficeLicense => !IsValid || HasAttribute( OfficeAttributeName );

		public bool IsDemoLicense
		{
			get
			{
				var demoAttribute = GetAttribute( DemoAttributeName );
				return demoAttribute != null && !demoAttribute.IsExpired;
			}
		}

		public LicenseAttribute CloudAttribute => GetAttribute( CloudAttributeName );

		public LicenseAttribute OfficeAttribute => GetAttribute( OfficeAttributeName );

		/// <summary>
		/// Returns the raw attribute, or whatever GetAttribute yields when it is missing. Unlike
		/// IsDemoLicense, it does not check expiry.
		/// </summary>
		public LicenseAttribute DemoAttribute => GetAttribute( DemoAttributeName );
	}
}
