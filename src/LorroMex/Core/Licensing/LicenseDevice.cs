/*
 * Holds only a registration number for a device.
 */
namespace LorroMex.Core.Licensing
{
	public class LicenseDevice
	{
		public string RegistrationNumber { get; set; }
	}
}
