using System;
using System.Threading.Tasks;
using LorroMex.Logging;
using Secretariat.Core.Model;
using Secretariat.Shared.Model;

namespace Secretariat.Core.Auth
{
	/// <summary>
	/// Scope: application
	/// Single point for session state; ActiveTenant, ActiveUser and Token change only through
	/// login, LoadSavedAuth and logout, each of which raises AuthorizationStatusChanged except
	/// LoadSavedAuth.
	/// </summary>
	public interface IAuthenticationController
	{
		IAppSettings Settings { get; }

		/// <summary>
		/// Raised when the sign-in state changes, for example after a login or logout.
		/// </summary>
		event EventHandler AuthorizationStatusChanged;

		/// <summary>
		/// Returns true if the there is an authenticated user
		/// </summary>
		/// <value><c>true</c> if this instance is authenticated; otherwise, <c>false</c>.</value>
		bool IsAuthenticated { get; }
		/// <summary>
		/// Gets the currently authenticated tenant
		/// </summary>
		/// <value>The tenant.</value>
		Tenant ActiveTenant { get; }
		/// <summary>
		/// Gets the user.
		/// </summary>
		/// <value>The user.</value>
		User ActiveUser { get; }
		/// <summary>
		/// The current authentication token; RefreshTokenAsync is the member meant to renew it.
		/// </summary>
		string Token { get; }

		/* Login methods*/
		/// <summary>
		/// Authenticates a user
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="tenantName">Tenant.</param>
		/// <param name="userName">User name.</param>
		/// <param name="password">Password.</param>
		Task LoginAsync(string tenantName, string userName, string password);
		/// <summary>
		/// Creates a new tenant from a name, a password and an email address, and returns that
		/// tenant.
		/// </summary>
		Task<Tenant> CreateTenantAsync(string tenantName, string password, string email);

		/* Token management methods */
		/// <summary>
		/// Restores a saved sign-in; the result reports whether one was restored.
		/// </summary>
		bool LoadSavedAuth();
		/// <summary>
		/// Logs a user off.
		/// </summary>
		/// <returns>The async.</returns>
		Task LogoutAsync();
		Task RefreshTokenAsync();

		/* Password reset */
		/// <summary>
		/// The tuple pairs a success flag with a string that comes back with it.
		/// </summary>
		Task<(bool isSuccessful, string message)> GeneratePasswordResetToken(string tenantName);
		/// <summary>
		/// Checks a reset token for the named tenant before ResetPassword is called with the same
		/// token.
		/// </summary>
		Task<bool> VerifyPasswordResetToken(string tenantName, string token);
		Task<bool> ResetPassword(string tenantName, string token, string newPassword);

		ILogger Logger { get; }
	}
}
