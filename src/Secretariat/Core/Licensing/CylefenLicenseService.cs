/*
 * Builds the base LicenseService with the license server URL from ILocations and adds no behavior
 * of its own.
 */
using LorroMex.Core.Licensing;
using LorroMex.Logging;
using Secretariat.Core.Model;

namespace Secretariat.Core.Licensing
{
	public class CylefenLicenseService : LicenseService
	{
		public CylefenLicenseService( ILocations locations, ILogger logger ) : base( locations.LicenseServerUrl, logger )
		{
		}
	}
}
