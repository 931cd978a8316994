namespace LorroMex.Core.Licensing
{
	public class LicenseDevice
	{
	}
}
