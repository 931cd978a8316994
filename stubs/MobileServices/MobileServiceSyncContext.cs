// Stands in for the Azure Mobile Apps client (offline sync context and push), which is not served on NuGet.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    [Flags]
    public enum StoreTrackingOptions
    {
        None = 0,
        NotifyLocalAndServerOperations = 7
    }

    public enum MobileServiceTableOperationKind { Insert, Update, Delete }

    public enum MobileServiceTableOperationState { Pending, Attempted, Failed }

    public enum MobileServicePushStatus
    {
        Complete,
        CancelledByNetworkError,
        CancelledByAuthenticationError,
        CancelledBySyncStoreError,
        CancelledByOperation
    }

    public interface IMobileServiceSyncContext
    {
        bool IsInitialized { get; }

        /// <summary>Operations queued locally and not yet pushed.</summary>
        long PendingOperations { get; }

        Task InitializeAsync(MobileServiceSQLiteStore store, IMobileServiceSyncHandler handler = null,
            StoreTrackingOptions trackingOptions = StoreTrackingOptions.None);

        Task InitializeAsync(MobileServiceSQLiteStore store, StoreTrackingOptions trackingOptions);

        /// <summary>Sends the queued operations to the server in the order they were made.</summary>
        Task PushAsync();
    }

    public interface IMobileServiceSyncHandler
    {
        Task<JObject> ExecuteTableOperationAsync(IMobileServiceTableOperation operation);

        Task OnPushCompleteAsync(MobileServicePushCompletionResult result);
    }

    public interface IMobileServiceTableOperation
    {
        MobileServiceTableOperationKind Kind { get; }

        MobileServiceTableOperationState State { get; }

        /// <summary>The table name.</summary>
        string Table { get; }

        JObject Item { get; }

        /// <summary>Stops the push after this operation returns; the operation stays queued.</summary>
        void AbortPush();

        /// <summary>Sends the operation to the server; the server's copy of the item (null for a delete).</summary>
        Task<JObject> ExecuteAsync();
    }

    public class MobileServicePushCompletionResult
    {
        internal MobileServicePushCompletionResult(List<MobileServiceTableOperationError> errors, MobileServicePushStatus status)
        {
            Errors = errors;
            Status = status;
        }

        public List<MobileServiceTableOperationError> Errors { get; }

        public MobileServicePushStatus Status { get; }
    }

    public class MobileServicePushFailedException : Exception
    {
        public MobileServicePushFailedException(MobileServicePushCompletionResult pushResult, Exception innerException)
            : base($"Push operation has failed. See the PushResult for details. (Status: {pushResult.Status}, errors: {pushResult.Errors.Count})", innerException)
        {
            PushResult = pushResult;
        }

        public MobileServicePushCompletionResult PushResult { get; }
    }

    /// <summary>An operation the server refused during a push; it stays queued until handled.</summary>
    public class MobileServiceTableOperationError
    {
        readonly MobileServiceSQLiteStore _store;
        readonly QueuedOperation _operation;

        internal MobileServiceTableOperationError(MobileServiceSQLiteStore store, QueuedOperation operation, Exception error)
        {
            _store = store;
            _operation = operation;
            // Errors that are not MobileServiceInvalidOperationException put their exception
            // message in RawResult here, whereas in the Azure Mobile Apps client RawResult holds
            // the raw response body the server returned for the failed operation.
            RawResult = error is MobileServiceInvalidOperationException invalid ? invalid.Value : error.Message;
        }

        public bool Handled { get; set; }

        public MobileServiceTableOperationKind OperationKind => _operation.Kind;

        public string TableName => _operation.TableName;

        public JObject Item => _operation.Item;

        public string RawResult { get; }

        /// <summary>Drops the operation and the local copy of its item.</summary>
        public async Task CancelAndDiscardItemAsync() => _store.Discard(_operation);
    }

    internal sealed class QueuedOperation
    {
        public QueuedOperation(string id, MobileServiceTableOperationKind kind, MobileServiceTableOperationState state, string tableName, string itemId, JObject item)
        {
            Id = id;
            Kind = kind;
            State = state;
            TableName = tableName;
            ItemId = itemId;
            Item = item;
        }

        public string Id { get; }
        public MobileServiceTableOperationKind Kind { get; }
        public MobileServiceTableOperationState State { get; set; }
        public string TableName { get; }
        public string ItemId { get; }
        public JObject Item { get; }
    }

    internal sealed class MobileServiceTableOperation : IMobileServiceTableOperation
    {
        readonly MobileServiceClient _client;
        readonly QueuedOperation _operation;

        public MobileServiceTableOperation(MobileServiceClient client, QueuedOperation operation)
        {
            _client = client;
            _operation = operation;
        }

        public MobileServiceTableOperationKind Kind => _operation.Kind;
        public MobileServiceTableOperationState State => _operation.State;
        public string Table => _operation.TableName;
        public JObject Item => _operation.Item;
        public bool IsAborted { get; private set; }

        public void AbortPush() => IsAborted = true;

        public async Task<JObject> ExecuteAsync()
        {
            var table = $"tables/{Uri.EscapeDataString(Table)}";
            switch (Kind)
            {
                case MobileServiceTableOperationKind.Insert:
                    return await _client.SendAsync(HttpMethod.Post, table, Item) as JObject;
                case MobileServiceTableOperationKind.Update:
                    return await _client.SendAsync(new HttpMethod("PATCH"), $"{table}/{Uri.EscapeDataString(_operation.ItemId)}", Item) as JObject;
                default:
                    await _client.SendAsync(HttpMethod.Delete, $"{table}/{Uri.EscapeDataString(_operation.ItemId)}", null);
                    return null;
            }
        }
    }

    internal sealed class MobileServiceSyncContext : IMobileServiceSyncContext
    {
        readonly MobileServiceClient _client;
        readonly SemaphoreSlim _pushLock = new SemaphoreSlim(1, 1);

        public MobileServiceSyncContext(MobileServiceClient client)
        {
            _client = client;
        }

        internal MobileServiceSQLiteStore Store { get; private set; }

        internal IMobileServiceSyncHandler Handler { get; private set; }

        public bool IsInitialized => Store != null;

        public long PendingOperations => Store?.CountOperations() ?? 0;

        public Task InitializeAsync(MobileServiceSQLiteStore store, StoreTrackingOptions trackingOptions)
            => InitializeAsync(store, null, trackingOptions);

        public async Task InitializeAsync(MobileServiceSQLiteStore store, IMobileServiceSyncHandler handler = null,
            StoreTrackingOptions trackingOptions = StoreTrackingOptions.None)
        {
            if (store == null)
                throw new ArgumentNullException(nameof(store));
            store.Initialize();
            Handler = handler; // tracking options only drive store notifications, which nothing here raises
            Store = store;
        }

        public async Task PushAsync()
        {
            var store = Store ?? throw new InvalidOperationException("SyncContext is not yet initialized.");
            await _pushLock.WaitAsync();
            try
            {
                var errors = new List<MobileServiceTableOperationError>();
                var status = MobileServicePushStatus.Complete;
                Exception cause = null;
                foreach (var queued in store.GetOperations())
                {
                    var operation = new MobileServiceTableOperation(_client, queued);
                    JObject result;
                    try
                    {
                        store.SetOperationState(queued.Id, queued.State = MobileServiceTableOperationState.Attempted);
                        result = Handler != null
                            ? await Handler.ExecuteTableOperationAsync(operation)
                            : await operation.ExecuteAsync();
                    }
                    catch (Exception ex) when (ex is HttpRequestException
                                               || (ex as MobileServiceInvalidOperationException)?.Response?.StatusCode == HttpStatusCode.Unauthorized
                                               || ex is OperationCanceledException)
                    {
                        store.SetOperationState(queued.Id, MobileServiceTableOperationState.Pending);
                        if (ex is OperationCanceledException)
                            throw;
                        status = ex is HttpRequestException
                            ? MobileServicePushStatus.CancelledByNetworkError
                            : MobileServicePushStatus.CancelledByAuthenticationError;
                        cause = ex;
                        break;
                    }
                    catch (Exception ex)
                    {
                        store.SetOperationState(queued.Id, queued.State = MobileServiceTableOperationState.Failed);
                        errors.Add(new MobileServiceTableOperationError(store, queued, ex));
                        continue;
                    }

                    if (operation.IsAborted)
                    {
                        store.SetOperationState(queued.Id, MobileServiceTableOperationState.Pending);
                        status = MobileServicePushStatus.CancelledByOperation;
                        break;
                    }
                    try
                    {
                        store.CompleteOperation(queued, result);
                    }
                    catch (Exception ex)
                    {
                        status = MobileServicePushStatus.CancelledBySyncStoreError;
                        cause = ex;
                        break;
                    }
                }

                var pushResult = new MobileServicePushCompletionResult(errors, status);
                if (Handler != null)
                    await Handler.OnPushCompleteAsync(pushResult);
                if (status != MobileServicePushStatus.Complete || errors.Count > 0)
                    throw new MobileServicePushFailedException(pushResult, cause);
            }
            finally
            {
                _pushLock.Release();
            }
        }
    }
}
