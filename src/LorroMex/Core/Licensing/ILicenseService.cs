/*
 * Asynchronous activate, validate, deactivate and register calls, each taking a license or
 * registration object and returning the same type.
 */
using System.Threading.Tasks;

namespace LorroMex.Core.Licensing
{
	public interface ILicenseService
	{
		Task<T> Activate<T>(T data, string deactivateRegNum = null) where T : ILicense;

		Task<T> Validate<T>(T data) where T : ILicense;

		Task<T> Deactivate<T>(T data) where T : ILicense;

		Task<T> Register<T>(T data) where T : RegistrationData;
	}
}
