using System;
using System.Threading.Tasks;
using LorroMex.Logging;
using Secretariat.Core.Model;
using Secretariat.Shared.Model;

namespace Secretariat.Core.Auth
{
	/// <summary>
	/// Single point for session state; ActiveTenant, ActiveUser and Token change only through
	/// login, LoadSavedAuth and logout, each of which raises AuthorizationStatusChanged except
	/// LoadSavedAuth.
	/// </summary>
	public interface IAuthenticationController
	{
		IAppSettings Settings { get; }

		event EventHandler AuthorizationStatusChanged;

		bool IsAuthenticated { get; }
		Tenant ActiveTenant { get; }
		User ActiveUser { get; }
		string Token { get; }

		/* Login methods*/
		Task LoginAsync(string tenantName, string userName, string password);
		Task<Tenant> CreateTenantAsync(string tenantName, string password, string email);

		/* Token management methods */
		bool LoadSavedAuth();
		Task LogoutAsync();
		Task RefreshTokenAsync();

		/* Password reset */
		Task<(bool isSuccessful, string message)> GeneratePasswordResetToken(string tenantName);
		Task<bool> VerifyPasswordResetToken(string tenantName, string token);
		Task<bool> ResetPassword(string oTenantName, string token, string newPassword);

		ILogger Logger { get; }
	}
}
