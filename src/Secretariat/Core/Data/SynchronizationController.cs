/*
 * Runs timed and on-demand cloud synchronization of local data, and turns sync failures into logs,
 * retries and user notifications. A one-shot sync timer calls SynchronizeAsync after a delay. Each
 * attempt re-arms it for 300 seconds after success, or 60 seconds after most failures, so there is
 * no fixed period. A separate push timer polls every 10 seconds and starts a sync only once the
 * local pending-operation count stays the same between two polls. Failure state and open
 * notifications carry over between attempts, so repeated warnings are suppressed.
 */
using LorroMex.Logging;
using Mvvm.Core.Notification;
using Secretariat.Core.Auth;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Secretariat.Core.ViewModel;
using System;
using System.Linq;
using System.Threading.Tasks;
using Secretariat.Core.Model;
using System.Net;
using System.Diagnostics;
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading;

namespace Secretariat.Core.Data {
    public class SynchronizationController : ISynchronizationController {

		/// <summary>
		/// Both intervals are in seconds and are passed to StartTimer, which converts them with
		/// TimeSpan.FromSeconds.
		/// </summary>
		const int DefaultSynchronizationInterval = 300; // 5 minutes
		const int RetrySynchronizationInterval = 60; // 1 minute

		readonly IAuthenticationController _authController;
		readonly IDataStorage _dataStorage;
		readonly ICloudCacheManager _cacheManager;
		readonly ILogger _logger;
		readonly IAppSettings _appSettings;
		readonly CloudController _cloudController;
		readonly CloudSyncHandler _cloudSyncHandler;
		readonly ICylefenLicenseManager _licenseManager;

		/// <summary>
		/// Replaced on every StartTimer call, and the previous timer is disposed first.
		/// </summary>
		Timer? _syncTimer;
		readonly Timer _pushTimer;

		/// <summary>
		/// Last pending-operation count seen by InvalidatePush, used to tell whether local changes
		/// have settled.
		/// </summary>
		long _pendingSyncOperations;

		Exception? _lastFailure;

		UserNotification? _reSigninNotification;

		/// <summary>
		/// Counts network failures in a row and is reset to 0 after a successful sync. The "Cloud
		/// Sync Failed" warning fires only when it reaches exactly 2.
		/// </summary>
		int _networkFailCount = 0;

		UserNotification? _cloudVersionNotice;

		public SynchronizationController(IDataStorage dataStorage, ICloudCacheManager cacheManager, ICylefenLicenseManager licenseManager, IAuthenticationController authController, ILogger logger, IAppSettings appSettings, CloudController cloudController) {
			_dataStorage = dataStorage;
			_cacheManager = cacheManager;
			_authController = authController;
			_logger = logger;
			_appSettings = appSettings;
			_cloudController = cloudController;
			_licenseManager = licenseManager;
			SynchronizationInterval = DefaultSynchronizationInterval;
			StartTimer(DefaultSynchronizationInterval);
			// First poll after 1 second, then every 10 seconds, independent of the sync timer.
			_pushTimer = new Timer(InvalidatePush, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(10));
			_cloudSyncHandler = new CloudSyncHandler(logger);
		}

        private async void InvalidatePush(object? state) {
			// If pending sync operations and no sync in progress, and authentication completed.
			if (_dataStorage.PendingSyncOperations <= 0 || _dataStorage.SyncInProgress || !_authController.IsAuthenticated) return;


			// Example: the stored count is 0 and 3 operations are pending, so this tick only logs
			// and stores 3. Ten seconds later the count is still 3, so that tick pushes.
			if (_pendingSyncOperations != _dataStorage.PendingSyncOperations) {
				_logger.Debug($"Pending operations are still changing. Was: {_pendingSyncOperations} now: {_dataStorage.PendingSyncOperations}. Awaiting cool down before push");
			}
			else  {
				_logger.Debug($"Found {_dataStorage.PendingSyncOperations} items to push to cloud");
				// -1 never equals a real count, so a tick arriving while this push is awaited sees
				// a mismatch and does not start a second sync.
				_pendingSyncOperations = -1;
				// The working message is shown for the duration of the sync and hidden after it
				// returns.
				var message = WorkingMessage.Send("InvalidatePush");
				await SynchronizeAsync();
				message.Hide();
			}
			_pendingSyncOperations = _dataStorage.PendingSyncOperations;
		}

		~SynchronizationController() {
			Dispose(false);
		}

		/// <summary>
		/// The timer fires once after the interval (a zero period means no repeat). Every path that
		/// wants another attempt must call this again, including the sync the timer itself started.
		/// </summary>
		void StartTimer(int interval = DefaultSynchronizationInterval) {
			_syncTimer?.Dispose();
			_syncTimer = new Timer(async _ => await SynchronizeAsync(), null, TimeSpan.FromSeconds(interval), TimeSpan.Zero);
		}

		public int SynchronizationInterval { get; set; }

		public bool SyncInProgress { get; private set; }

		public async Task SynchronizeAsync() {
			_logger.Debug("Beginning cloud sync operation.");
			// Unauthenticated attempts retry after 60 seconds without marking a sync as in
			// progress.
			if (!this._authController.IsAuthenticated) {
				_logger.Debug("User was not authenticated. Aborting synchronization operation.");
				StartTimer(RetrySynchronizationInterval);
				return;
			}
			SyncInProgress = true;
			try {
				await _cloudController.CheckCloudVersionAsync();
				// On an incompatible cloud version nothing is synced and the timer is not re-armed
				// here. The notice is skipped if the user opted out.
				if (!_cloudController.IsCloudCompatible) {
					if (!_appSettings.HideCloudVersionNotice) {
						// Only one notice is alive at a time. A new one is built only if none
						// exists or the last was dismissed.
						if (_cloudVersionNotice == null || _cloudVersionNotice.IsDismissed) {
							_cloudVersionNotice = new UserNotification("You are using an outdated version of Cylefen which is not compatible with Cylefen Cloud. You may continue to use Cylefen in Offline-only mode, but data created in Offline-only mode will not be synchronized to Cylefen Cloud. Please upgrade to the latest version of Cylefen.", "Cylefen Update Required", NotificationSeverity.Warning, priority: NotificationPriority.High, checkboxMessage: "Don't show this message again");
							_cloudVersionNotice.SetUserActions(UserNotificationAction.ForAction(() => {
								// The Ok action saves the "don't show again" choice if checked.
								// Clearing the field lets a later attempt show a fresh notice.
								if (_cloudVersionNotice!.CheckBoxIsChecked) {
									_appSettings.HideCloudVersionNotice = true;
									_appSettings.Save();
								}
								_cloudVersionNotice = null;
							}, "Ok"));
							_cloudVersionNotice.Send();
						}
					}
					return;
				}
				// Without cloud access the attempt ends quietly and the timer is not re-armed.
				// Local storage syncs before the cache is pushed.
				if (_licenseManager.HasCloudAccess) {
					await _dataStorage.SynchronizeAsync();
					await _cacheManager.Push();
					StartTimer(DefaultSynchronizationInterval); // Reset to 5 minute interval when an operation succeeds.
					_logger.Debug("Synchronization operation completed successfully.");
					_lastFailure = null;
					_networkFailCount = 0;
				}
			}
			catch (TaskCanceledException ex) {
				// Cancellation counts as a transient failure and is retried after 60 seconds.
				_logger.Warn("Synchronization task cancelled");
				_logger.Warn(ex.Message, ex);
				StartTimer(RetrySynchronizationInterval);
			}
			catch (MobileServicePushFailedException ex) {
				_logger.Warn(ex.Message);
				_logger.Warn($"Push encountered {ex.PushResult.Errors.Count} errors. Status: {ex.PushResult.Status}.");
				switch (ex.PushResult.Status) {
					// On an authentication failure the user is logged out and warned. This branch
					// returns without conflict resolution or a retry.
					case MobileServicePushStatus.CancelledByAuthenticationError:
						_logger.Error($"Synchronization failed due to server returning unauthorized. Tenant: {this._authController.ActiveTenant}. User: {this._authController.ActiveUser}.");
						await _authController.LogoutAsync();
						UserNotification.SendWarning("We are having troubles connecting to your cloud account.  Please login again", "Cloud Authentication Failed");
						return;
					case MobileServicePushStatus.CancelledByNetworkError: {
							_logger.Warn($"Sync cancelled by network error");
							// A network failure counts only when operations are still pending.
							if (_dataStorage.PendingSyncOperations > 0) {
								_networkFailCount += 1;
								if (_networkFailCount == 2) {
									ToastNotification.SendWarning("Check internet connection", "Cloud Sync Failed");
								}
							}
							break;
						}
					// These statuses fall through to conflict resolution and a retry.
					case MobileServicePushStatus.CancelledBySyncStoreError:
					case MobileServicePushStatus.CancelledByOperation:
						break;
					default: {
							// Any other status returns without resolving conflicts. Only when
							// there are no errors does HandleUnknownSyncError log it and re-arm
							// the timer.
							if (ex.PushResult.Errors.Count <= 0) {
								HandleUnknownSyncError(ex);
							}
							return;
						}
				}
				// Each push error is passed to the conflict handler in turn, before the 60-second
				// retry.
				foreach (var error in ex.PushResult.Errors) {
					await _cloudSyncHandler.ResolvePushConflict(error);
				}
				// Force another sync to occur. 
				StartTimer(RetrySynchronizationInterval);
			}
			catch (MobileServiceInvalidOperationException ex) {
				_logger.Warn($"Mobile services sync error: {ex.Response.StatusCode}");
				_logger.Warn(ex.Value);

				switch (ex.Response.StatusCode) {
					case HttpStatusCode.Unauthorized: {
							// Only one re-login prompt at a time. Logging out or closing the login
							// screen clears the field so a later failure can prompt again. This
							// branch does not re-arm the timer.
							if (_reSigninNotification == null) {
								_logger.Error($"Synchronization failed due to server returning unauthorized. Tenant: {_authController.ActiveTenant}. User: {_authController.ActiveUser}.");
								void Logout() {
									_reSigninNotification = null;
									_authController.LogoutAsync();
									ToastNotification.SendSuccess("Cloud log-out successful. Data will no longer by synchronized", "Logout successful");
								}
								void ShowLogin() {
									var loginMessage = new LoginScreenMessage {
										ShowLoginScreen = true,
										Username = _authController.ActiveTenant?.Name,
									};
									loginMessage.Hidden += (sender, args) => {
										_reSigninNotification = null;
									};
									loginMessage.Show();
								}
								_reSigninNotification = UserNotification.SendWarning("You must re-login to continue cloud data sync", "Cloud Login Required", UserNotificationAction.ForAction(ShowLogin, "Login"), UserNotificationAction.ForAction(Logout, "Logout"));
							}
							else {
								_logger.Warn("Re-sign in notification is already visible");
							}
							break;
						}
					default: {
							// Other HTTP statuses go through the shared handler, which also
							// schedules the retry.
							HandleUnknownSyncError(ex);
							break;
						}
				}
			}
			catch (TimeoutException ex) {
				// Timeouts are retried after 60 seconds without a user notification.
				_logger.Warn("Sync is taking longer than expected");
				_logger.Warn(ex.Message);
				StartTimer(RetrySynchronizationInterval);
			}
			catch (Exception ex) {
                HandleUnknownSyncError(ex);
            }
            finally {
				// Reset the state of sync in progress for future sync operations.
				SyncInProgress = false;
			}
		}



		/// <summary>
		/// Handles an unknown error that occurred during a cloud sync operation.
		/// </summary>
		/// <param name="ex">The exception that was thrown during a cloud sync operation.</param>
		private void HandleUnknownSyncError(Exception ex) {
			// Only log the error if we haven't logged it already - avoid sending a million notifications.
			if (_lastFailure == null || _lastFailure.Message != ex.Message || _lastFailure.GetType() != ex.GetType()) {
				// Reached only for a first failure or one differing in type or message from the
				// last. A timeout returns here without being recorded as the last failure and
				// without re-arming the timer.
				if (ex is TimeoutException) {
					_logger.Warn("Silently failing sync timeout exception");
					return;
				}
				// Example: the first HTTP failure makes the count 1, so it retries silently. The
				// next one makes it 2, so a toast is shown. Because silent returns skip recording,
				// the same error still counts as new next time.
				if (ex is HttpRequestException) {
					_networkFailCount += 1;
					if (_networkFailCount != 2) {// If it's the second attempt 
						StartTimer(RetrySynchronizationInterval);
						return;
					}
				}
				ToastNotification.SendWarning("Failed to synchronize database with cloud.", "Cloud Sync Failed");
			}
			// Keep track of this latest failure.
			_lastFailure = ex;
			// Log the exception.
			_logger.Warn("Error occurred during synchronization:\n" + ex.Message);
			// The full exception is logged only when debug logging is enabled.
			if (_logger.IsDebugEnabled) {
				_logger.Warn(ex.Message, ex);
			}
			StartTimer(RetrySynchronizationInterval);
		}

		public void Dispose() {
			Dispose(true);
		}

		/// <summary>
		/// Timers are disposed only on explicit Dispose, not from the finalizer. Both paths
		/// suppress further finalization.
		/// </summary>
		void Dispose(bool disposing) {
			if (disposing) {
				_syncTimer?.Dispose();
				_pushTimer.Dispose();
			}
			GC.SuppressFinalize(this);
		}
	}
}
