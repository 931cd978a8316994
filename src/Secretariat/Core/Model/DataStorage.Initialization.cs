/*
 * Sets up the local offline sync store once and runs two-way synchronization with the mobile
 * service. EnsureInit keeps one shared initialization task under _lock, so concurrent callers
 * await the same task. Sync calls EnsureInit first, waits out any sync already running, pushes
 * queued local operations and then pulls each synchronizable table through a reflected pull
 * method. PullAllAsync is the per-table pull.
 */
using LorroMex.Core.Configurations;
using LorroMex.Core.Log;
using LorroMex.Core.State;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json;
using SimpleInjector;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Secretariat.Core.Messages;


namespace Secretariat.Core.Model
{
    public partial class DataStorage : IDataStorage, ISettingStore
    {
        public async Task<bool> EnsureInit()
        {
            // Returns false without taking the lock when the store is already set up and no
            // reinitialize was requested.
            if (Client.SyncContext.IsInitialized && !_reinitialize)
            {
                return false;
            }

            bool initializing;
            Task task;

            lock (_lock)
            {
                // Only the caller that creates the task gets true back; callers arriving while it
                // runs share the same task and get false, though they still wait for it to finish.
                if (_initTask == null)
                {
                    _initTask = InitLocalStoreAsync(_reinitialize);
                    initializing = true;
                }
                else
                {
                    Logger.Warn("DB Init task already exists");
                    initializing = false;
                }

                task = _initTask;
            }

            try
            {
                await task;
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                Logger.Error("Failed to initialize database");

                // The task is cleared only if it is still the one that failed, so a newer task
                // started by another caller is left in place.
                lock (_lock)
                {
                    if (_initTask == task)
                    {
                        _initTask = null;
                    }
                }

                throw;
            }

            // Cleared after a successful await so a later reinitialize can start a new task; on
            // failure it is cleared in the catch so a later call can retry.
            _initTask = null;
            _reinitialize = false;
            _initializedTenant = _authController.ActiveTenant;

            Logger.Debug("Completing DB init");
            return initializing;
        }

        /// <summary>
        /// Synchronizes tables, both ways. 
        /// </summary>
        public async Task Sync()
        {
            bool initializationSync = await EnsureInit();

            // Skips push and pull when this call just did the initialization, a sync has already
            // completed and nothing is queued locally.
            if (initializationSync && _synchronized && Client.SyncContext.PendingOperations == 0)
            {
                Logger.Debug("The initialization of the database handled the synchronization");
                return;
            }

            _syncTimer.Restart();

            if (SyncInProgress)
            {
                Logger.Info("Sync already in progress");

                // Polls every 500 ms; with the timer restarted above, the limit is 40 seconds from
                // the start of this call, after which no push or pull runs.
                while (SyncInProgress)
                {
                    await Task.Delay(500);

                    if (_syncTimer.Elapsed.TotalSeconds > 40)
                    {
                        Logger.Error("Sync was already in progress and did not completed in the expected time");
                        throw new TimeoutException("Previous sync failed to complete in the expected time");
                    }
                }
            }

            try
            {
                SyncInProgress = true;

                Logger.Debug(Client.SyncContext.PendingOperations > 0
                    ? $"Pushing {Client.SyncContext.PendingOperations} pending operations. ClientID: {Client.InstallationId}"
                    : "Nothing to push");

                //Send changes
                await Client.SyncContext.PushAsync();

                Logger.Debug("Pulling data from cloud");

                // Each pull method is invoked on this instance with no arguments and awaited as a
                // Task, so a failing pull ends the loop and leaves Sync with SyncInProgress reset
                // by the finally.
                foreach (Type type in GetSynchronizableTypes())
                {
                    // Trait data is synchronized by the form.
                    if (type == typeof(TraitGroupTraitData) || type == typeof(FormTraitData))
                    {
                        Logger.Debug("Skipping pull for " + type);
                        continue;
                    }

                    await (Task)GetPullMethod(type).Invoke(this, new object[] { });
                    Logger.Debug("synchronized " + type.Name);
                }

                Logger.Info($"Completed database sync in {_syncTimer.Elapsed.TotalSeconds:N3} seconds");

                _synchronized = true;
                _syncTimer.Restart();
            }
            finally
            {
                SyncInProgress = false;
            }
        }

        public async Task PullAllAsync<T>() where T : class
        {
            _cache.Invalidate(typeof(T));

            IMobileServiceSyncTable<T> table = Client.GetSyncTable<T>();

            try
            {
                // A named query id makes the Mobile Apps SDK pull incrementally, keeping the last
                // seen update time under inc_ plus the type name and fetching only newer records
                // next time.
                await table.PullAsync($"inc_{typeof(T).Name}", table.CreateQuery());
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to sync table: {typeof(T).Name}", ex);

                // For service errors the HTTP response body is also read and logged; the exception
                // is rethrown in every case.
                if (ex is MobileServiceInvalidOperationException)
                {
                    MobileServiceInvalidOperationException msioe = (MobileServiceInvalidOperationException)ex;

                    string content = await msioe.Response.Content.ReadAsStringAsync();

                    Logger.Error($"Response value: {msioe.Value} content: {content}");
                }

                throw;
            }
        }
    }
}
