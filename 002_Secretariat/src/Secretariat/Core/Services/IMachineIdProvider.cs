namespace Secretariat.Core.Services
{
	/// <summary>
	/// Supplies the id sent with login and tenant creation requests.
	/// </summary>
	public interface IMachineIdProvider
	{
		string GetMachineId();
	}
}
