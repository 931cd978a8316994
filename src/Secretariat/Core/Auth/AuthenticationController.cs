/*
 * Manages a client sign-in session against a server. LoginAsync posts JSON credentials plus a
 * machine id, keeps the returned tenant, user and token, and sets the mobile service client's
 * CurrentUser so later calls carry that token. Login and logout both persist the session into
 * IAppSettings as JSON before raising AuthorizationStatusChanged, and LoadSavedAuth restores it
 * from those settings without raising the event. Tenant creation and the three password-reset
 * calls are POSTs to paths under the server URL that leave the session alone, each with its own
 * HttpClient, and they turn HTTP status codes into return values or exceptions.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using LorroMex;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using Secretariat.Core.Model;
using Secretariat.Core.Services;
using Secretariat.Shared.Auth;
using Secretariat.Shared.Model;

namespace Secretariat.Core.Auth
{
	/// <summary>
	/// Holds the session in memory; the three session properties have private setters and change
	/// only in LoadSavedAuth, LoginAsync and LogoutAsync.
	/// </summary>
	public class AuthenticationController : IAuthenticationController
	{
		/// <summary>
		/// Its CurrentUser is set on login and restore with an id of the form "tenantId:name" plus
		/// the server token, and set to null on logout.
		/// </summary>
		private readonly IMobileServiceClient _client;
		private readonly ILocations _locations;
		private readonly IMachineIdProvider _machineIdProvider;

		public AuthenticationController(IMobileServiceClient client,
			IMachineIdProvider machineIdProvider,
			IAppSettings appSettings,
			ILocations locations,
			LorroMex.Logging.ILogger logger)
		{
			_client = client;
			_machineIdProvider = machineIdProvider;
			_locations = locations;
			Settings = appSettings;
			Logger = logger;
		}

		public LorroMex.Logging.ILogger Logger { get; }

		/// <summary>
		/// Restores only when a non-empty token string is saved. Tenant and user are parsed from
		/// their JSON settings, and ActiveUser may come back null, in which case the client id ends
		/// in "Unknown" (tenant 7 with no user gives "7:Unknown"). Any exception, such as
		/// unparsable JSON, is logged and yields false.
		/// </summary>
		public bool LoadSavedAuth()
		{
			try
			{
				if (!string.IsNullOrEmpty(Settings.AuthenticationToken))
				{
					var tenant = JsonConvert.DeserializeObject<Tenant>(Settings.AuthenticatedTenant);
					// The null-conditional on ActiveUser below allows for this mapping giving
					// null.
					var user = ObjectExtensions.NullableFlatMap1<string, User>(Settings.AuthenticatedUser, JsonConvert.DeserializeObject<User>);

					ActiveTenant = tenant;
					ActiveUser = user;
					Token = Settings.AuthenticationToken;

					_client.CurrentUser = new MobileServiceUser($"{ActiveTenant.Id}:{ActiveUser?.Id ?? "Unknown"}")
					{
						MobileServiceAuthenticationToken = Token
					};

					return true;
				}
				else
				{
					Logger.Info("No authentication token exists");
				}
			}
			catch (Exception ex)
			{
				Logger.Error($"Failed to load saved authentication data: {ex.Message}");
			}

			return false;
		}

		public IAppSettings Settings { get; }

		public event EventHandler AuthorizationStatusChanged;

		/// <summary>
		/// Depends on the tenant alone, so a session whose ActiveUser is null still reports true.
		/// </summary>
		public bool IsAuthenticated => ActiveTenant != null;
		public Tenant ActiveTenant { get; private set; }
		public User ActiveUser { get; private set; }
		public string Token { get; private set; }

		/// <summary>
		/// The body is parsed before the status is checked, and the raw body is logged when the
		/// request fails. A 401 becomes UnauthorizedAccessException and any other failure becomes
		/// HttpRequestException; in both cases no state changes and no event is raised. On success
		/// the client id uses the userName passed in, not the returned user: tenant id 42 with
		/// "ann" gives "42:ann".
		/// </summary>
		public async Task LoginAsync(string tenantName, string userName, string password)
		{
			string requestJson = JsonConvert.SerializeObject(new LoginRequest()
			{
				TenantName = tenantName,
				UserName = userName,
				Password = password,
				MachineId = _machineIdProvider.GetMachineId()
			});

			Logger.Debug($"Logging into tenant {tenantName} as user: {userName}");

			using (var httpClient = new HttpClient())
			{
				// ServerUrl is joined by plain concatenation, so it must end with a slash for the
				// path to form correctly.
				string tokenProviderUrl = _locations.ServerUrl + ".auth/login/tenant";

				var httpResponseMsg = await httpClient.PostAsync(tokenProviderUrl, new StringContent(requestJson, Encoding.UTF8, "application/json"));
				var fetchResult = await httpResponseMsg.Content.ReadAsStringAsync();

				LoginResponse loginResponse;
				try
				{
					loginResponse = JsonConvert.DeserializeObject<LoginResponse>(fetchResult);
				}
				catch (Exception ex)
				{
					Logger.Error($"Failed to deserialize login response {fetchResult}");
					Logger.Error(ex.Message);
					// Rethrows with the original stack, before any state has been changed.
					throw;
				}

				// Check if login failed
				if (!httpResponseMsg.IsSuccessStatusCode)
				{
					Logger.Debug($"ERROR: Login to {tokenProviderUrl} failed:\n{fetchResult}");

					if (httpResponseMsg.StatusCode == System.Net.HttpStatusCode.Unauthorized)
					{
						throw new UnauthorizedAccessException($"Failed to login to '{tenantName}'. Ensure username and password are correct.");
					}

					throw new HttpRequestException($"Tenant login failed with status code {httpResponseMsg.StatusCode}:{httpResponseMsg.ReasonPhrase}");
				}

				_client.CurrentUser = new MobileServiceUser($"{loginResponse.Tenant.Id}:{userName}")
				{
					MobileServiceAuthenticationToken = loginResponse.Token
				};

				ActiveTenant = loginResponse.Tenant;
				ActiveUser = loginResponse.User;
				Token = loginResponse.Token;

				// Only a non-null tenant is logged as a success; the event below still fires and
				// persists whatever the response held.
				if (ActiveTenant != null)
				{
					Logger.Info($"Logged in as '{tenantName}' successfully");
				}
			}

			RaiseAuthorizationStatusChanged();
		}

		/// <summary>
		/// Persists first, so handlers that read Settings see the new session.
		/// </summary>
		private void RaiseAuthorizationStatusChanged()
		{
			// Save the data to the file system now
			SaveAuthenticationData();

			AuthorizationStatusChanged?.Invoke(this, EventArgs.Empty);
		}

		private void SaveAuthenticationData()
		{
			// On logout the null tenant and user go through the same mapping, and the token
			// setting is written as null, which LoadSavedAuth treats as no saved session.
			Settings.AuthenticatedTenant = ObjectExtensions.NullableFlatMap1<Tenant, string>(ActiveTenant, JsonConvert.SerializeObject);
			Settings.AuthenticatedUser = ObjectExtensions.NullableFlatMap1<User, string>(ActiveUser, JsonConvert.SerializeObject);
			Settings.AuthenticationToken = Token;
			Settings.Save();
		}

		/// <summary>
		/// Clears local state and settings, and the user held by _client.
		/// </summary>
		public Task LogoutAsync()
		{
			// Cleared before the event is raised, so SaveAuthenticationData writes out the emptied
			// session.
			ActiveTenant = null;
			ActiveUser = null;
			Token = null;
			_client.CurrentUser = null;

			Logger.Warn("TODO - logout server side");

			RaiseAuthorizationStatusChanged();

			return Task.CompletedTask;
		}

		public Task RefreshTokenAsync()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Does not sign in or change session state; it returns the tenant parsed from the success
		/// body.
		/// </summary>
		public async Task<Tenant> CreateTenantAsync(string tenantName, string password, string email)
		{
			var req = new CreateTenantRequest()
			{
				Name = tenantName,
				Password = password,
				MachineId = _machineIdProvider.GetMachineId(),
				Email = email
			};

			var requestJson = JsonConvert.SerializeObject(req);

			using (var httpClient = new HttpClient())
			{
				string tokenProviderUrl = _locations.ServerUrl + "api/tenant";

				var httpResponseMsg = await httpClient.PostAsync(tokenProviderUrl, new StringContent(requestJson, Encoding.UTF8, "application/json"));

				if (!httpResponseMsg.IsSuccessStatusCode)
				{
					// 400 and 409 carry a structured error body that becomes
					// CylefenCloudErrorException; any other failure is reported as
					// UnauthorizedAccessException.
					switch (httpResponseMsg.StatusCode)
					{
						case System.Net.HttpStatusCode.BadRequest: // 400
						case System.Net.HttpStatusCode.Conflict: // 409
						{
							var bodyStr =  await httpResponseMsg.Content.ReadAsStringAsync();
							throw new CylefenCloudErrorException(JsonConvert.DeserializeObject<CylefenCloudErrorResponse>(bodyStr));
						}

						default:
							throw new UnauthorizedAccessException($"Failed to create tenant with status code {httpResponseMsg.StatusCode}");
					}
				}

				var fetchResult = await httpResponseMsg.Content.ReadAsStringAsync();
				return JsonConvert.DeserializeObject<Tenant>(fetchResult);
			}

		}

		/// <summary>
		/// A non-success status is logged and thrown as IOException with the body wrapped inside,
		/// so any tuple that is returned has isSuccessful true and the raw response body as
		/// message.
		/// </summary>
		public async Task<(bool isSuccessful, string message)> GeneratePasswordResetToken(string tenantName)
		{
			var requestJson = JsonConvert.SerializeObject(new PasswordResetRequestRequest() { TenantName = tenantName });

			using (var httpClient = new HttpClient())
			{
				string tokenProviderUrl = _locations.ServerUrl + ".auth/resetrequest";

				var httpResponseMsg = await httpClient.PostAsync(tokenProviderUrl, new StringContent(requestJson, Encoding.UTF8, "application/json"));
				var body = await httpResponseMsg.Content.ReadAsStringAsync();

				if (!httpResponseMsg.IsSuccessStatusCode)
				{
					Logger.Error($"Failed to generate password reset token for {tenantName}{Environment.NewLine}{body}");
					throw new System.IO.IOException($"Server returned error status {httpResponseMsg.StatusCode}.", new HttpRequestException(body));
				}

				return (httpResponseMsg.IsSuccessStatusCode, body);
			}
		}

		public async Task<bool> VerifyPasswordResetToken(string tenantName, string token)
		{
			var requestJson = JsonConvert.SerializeObject(new PasswordResetTokenValidateRequest()
			{
				TenantName = tenantName,
				Token = token
			});

			using (var httpClient = new HttpClient())
			{
				string url = _locations.ServerUrl + ".auth/verifyresetrequest";

				var httpResponseMsg = await httpClient.PostAsync(url, new StringContent(requestJson, Encoding.UTF8, "application/json"));
				// A 401 means the token was rejected and gives false; any other non-success status
				// throws, and the body is never read.
				if (httpResponseMsg.StatusCode == System.Net.HttpStatusCode.Unauthorized) // 401
				{
					return false;
				}

				if (!httpResponseMsg.IsSuccessStatusCode)
				{
					throw new System.IO.IOException($"Server returned error status {httpResponseMsg.StatusCode}.");
				}

				return true;
			}
		}

		/// <summary>
		/// Uses the same status mapping as VerifyPasswordResetToken (true, false on 401,
		/// IOException otherwise) and leaves the session untouched.
		/// </summary>
		public async Task<bool> ResetPassword(string tenantName, string token, string newPassword)
		{
			var requestJson = JsonConvert.SerializeObject(new PasswordResetRequest()
			{
				TenantName = tenantName,
				Token = token,
				NewPassword = newPassword
			});

			using (var httpClient = new HttpClient())
			{
				string url = _locations.ServerUrl + ".auth/reset";

				var httpResponseMsg = await httpClient.PostAsync(url, new StringContent(requestJson, Encoding.UTF8, "application/json"));
				if (httpResponseMsg.StatusCode == System.Net.HttpStatusCode.Unauthorized) // 401
				{
					return false;
				}

				if (!httpResponseMsg.IsSuccessStatusCode)
				{
					throw new System.IO.IOException($"Server returned error status {httpResponseMsg.StatusCode}.");
				}

				return true;
			}
		}
	}
}
