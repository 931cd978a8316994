/*
 * Supplies a registration number and judges whether a license's unlock code is valid.
 */
namespace LorroMex.Core.Licensing
{
	public interface IRegistrationProvider
	{
		string GetRegistrationNumber();

		bool IsUnlockCodeValid(ILicense license);
	}
}
