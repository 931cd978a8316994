/*
 * Runs the push step of offline sync: each queued table operation is sent to the server through
 * ExecuteTableOperationAsync, and OnPushCompleteAsync is then given the collected results. Inserts
 * and updates whose TenantId differs from the current user's tenant are logged and the push is
 * aborted instead of sending them. Once the push ends with errors, one error toast reports the
 * count, and each unhandled error is resolved by throwing away the local change.
 */
using LorroMex.Logging;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Mvvm.Core.Notification;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace Secretariat.Core.Model
{
    public class CloudSyncHandler : IMobileServiceSyncHandler
    {
        private readonly ILogger _logger;

        public CloudSyncHandler(ILogger logger)
        {
            _logger = logger;
        }

        public async Task OnPushCompleteAsync(MobileServicePushCompletionResult result)
        {
            // A null Errors collection makes this comparison false, so no toast is shown and
            // nothing is resolved.
            if (result.Errors?.Count > 0)
            {
                ToastNotification.SendError($"{result.Errors.Count} error(s) occured during cloud data sync", "Cloud Sync Errors");
                foreach (var error in result.Errors)
                {
                    await ResolvePushConflict(error);
                }
            }
        }

        public async Task<JObject> ExecuteTableOperationAsync(IMobileServiceTableOperation operation)
        {
            try
            {
                if (operation.Kind == MobileServiceTableOperationKind.Insert ||
                    operation.Kind == MobileServiceTableOperationKind.Update)
                {
                    // Items with no TenantId property skip the tenant check and are sent as they
                    // are.
                    if (operation.Item.TryGetValue("TenantId", out var tenantId))
                    {
                        // When no user is signed in, any item with a non-null TenantId fails this
                        // check.
                        if (tenantId.ToObject<string>() != User.Current?.TenantId)
                        {
                            _logger.Error($"The object being pushed does not match the current tenant ID: {operation.Item}");
                            operation.AbortPush();
                            return operation.Item;
                        }
                    }
                }

                return await operation.ExecuteAsync();
            }
            catch (Exception ex)
            {
                _logger.Warn(string.Format("Failed sync table operation. Kind: {0} Status: {1} Table: {2}\n", operation.Kind, operation.State, operation.Table) + ex.Message);
                if (_logger.IsDebugEnabled)
                    _logger.Warn("Push failed", ex);
                // The exception is rethrown after logging so the sync runtime still records the
                // failure.
                throw;
            }
        }

        public async Task ResolvePushConflict(MobileServiceTableOperationError error)
        {
            if (!error.Handled)
            {
                _logger.Error($"Push error occurred. Result: {error.RawResult}. Operation: {error.OperationKind} Table: {error.TableName} Item: {error.Item}.");

                try
                {
                    // Handled is set before the discard, so a failed discard is only logged and
                    // the error stays marked handled.
                    error.Handled = true;
                    await error.CancelAndDiscardItemAsync();
                }
                catch(Exception ex)
                {
                    _logger.Error("Failed to resolve conflict", ex);
                }
            }
        }
    }
}
