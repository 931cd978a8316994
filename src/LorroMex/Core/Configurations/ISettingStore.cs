/*
 * Contract for saving named settings as text or objects and reading them back raw or typed.
 */
namespace LorroMex.Core.Configurations
{
	public interface ISettingStore
	{
		void Save(string setting, string value);

		void Save(string setting, object value);

		string Get(string setting);

		T Get<T>(string setting);
	}
}
