/*
 * Reads, saves and deletes a stored license of type T.
 */
namespace LorroMex.Core.Licensing
{
	public interface ILicenseProvider<T> where T : ILicense
	{
		T GetStoredLicense();

		void SaveLicense(T license);

		void DeleteStoredLicense();
	}
}
