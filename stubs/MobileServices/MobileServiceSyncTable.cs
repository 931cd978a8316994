// Stands in for the Azure Mobile Apps client (offline sync tables), which is not served on NuGet.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    public interface IMobileServiceSyncTable
    {
        string TableName { get; }

        /// <summary>Objects of the table's type.</summary>
        IMobileServiceTableQuery<object> CreateQuery();

        Task<JObject> LookupAsync(string id);

        /// <summary>Runs SQL on the local store; a JSON array of the rows.</summary>
        Task<JToken> ReadAsync(string query);
    }

    public interface IMobileServiceSyncTable<T> : IMobileServiceSyncTable
    {
        new IMobileServiceTableQuery<T> CreateQuery();

        IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate);

        Task InsertAsync(T instance);

        Task UpdateAsync(T instance);

        Task DeleteAsync(T instance);

        new Task<T> LookupAsync(string id);

        /// <summary>Fetches the rows changed on the server since the last pull with this query id.</summary>
        Task PullAsync(string queryId, IMobileServiceTableQuery<T> query);
    }

    internal sealed class MobileServiceSyncTable<T> : IMobileServiceSyncTable<T>
    {
        const int PageSize = 50;
        readonly MobileServiceClient _client;

        public MobileServiceSyncTable(MobileServiceClient client)
        {
            _client = client;
            TableName = MobileServiceClient.ResolveTableName(typeof(T));
            if (client.Context.IsInitialized)
                client.Context.Store.EnsureTable(TableName, typeof(T));
        }

        public string TableName { get; }

        MobileServiceSQLiteStore Store
        {
            get
            {
                var store = _client.Context.Store ?? throw new InvalidOperationException("SyncContext is not yet initialized.");
                store.EnsureTable(TableName, typeof(T));
                return store;
            }
        }

        static T ToItem(JObject row) => row == null ? default(T) : row.ToObject<T>(MobileServiceClient.Serializer);

        IEnumerable<T> ReadAll() => Store.ReadAll(TableName).Select(ToItem);

        public IMobileServiceTableQuery<T> CreateQuery() => new MobileServiceTableQuery<T>(ReadAll);

        IMobileServiceTableQuery<object> IMobileServiceSyncTable.CreateQuery()
            => new MobileServiceTableQuery<object>(() => ReadAll().Cast<object>());

        public IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate) => CreateQuery().Where(predicate);

        public async Task InsertAsync(T instance)
        {
            var item = MobileServiceClient.ToJson(instance);
            if (string.IsNullOrEmpty((string)item[MobileServiceSQLiteStore.IdColumn]))
            {
                var id = Guid.NewGuid().ToString();
                item[MobileServiceSQLiteStore.IdColumn] = id;
                var idProperty = (MobileServiceClient.Serializer.ContractResolver.ResolveContract(instance.GetType()) as JsonObjectContract)?
                    .Properties.FirstOrDefault(p => p.Writable && p.PropertyType == typeof(string)
                        && p.PropertyName.Equals(MobileServiceSQLiteStore.IdColumn, StringComparison.OrdinalIgnoreCase));
                idProperty?.ValueProvider.SetValue(instance, id);
            }
            Store.RecordOperation(MobileServiceTableOperationKind.Insert, TableName, item);
        }

        public async Task UpdateAsync(T instance)
            => Store.RecordOperation(MobileServiceTableOperationKind.Update, TableName, ItemWithId(instance));

        public async Task DeleteAsync(T instance)
            => Store.RecordOperation(MobileServiceTableOperationKind.Delete, TableName, ItemWithId(instance));

        static JObject ItemWithId(T instance)
        {
            var item = MobileServiceClient.ToJson(instance);
            if (string.IsNullOrEmpty((string)item[MobileServiceSQLiteStore.IdColumn]))
                throw new ArgumentException("The item has no id.", nameof(instance));
            return item;
        }

        public async Task<T> LookupAsync(string id) => ToItem(Store.Lookup(TableName, id));

        async Task<JObject> IMobileServiceSyncTable.LookupAsync(string id) => Store.Lookup(TableName, id);

        /// <summary>
        /// In the Azure Mobile Apps client ReadAsync(string) takes an OData query string; this stub
        /// instead hands the text to the local store's query method.
        /// </summary>
        public async Task<JToken> ReadAsync(string query) => new JArray(await Store.ExecuteQueryAsync(TableName, query));

        public async Task PullAsync(string queryId, IMobileServiceTableQuery<T> query)
        {
            var store = Store;
            if (store.CountOperations(TableName) > 0)
            {
                await _client.Context.PushAsync();
                if (store.CountOperations(TableName) > 0)
                    throw new InvalidOperationException($"The table '{TableName}' has pending operations; they must be pushed before it is pulled.");
            }

            var tokenKey = $"deltaToken|{TableName}|{queryId}";
            var since = queryId == null ? null : store.GetConfig(tokenKey);
            DateTimeOffset? latest = null;
            for (var skip = 0; ; )
            {
                var uri = $"tables/{Uri.EscapeDataString(TableName)}?"
                          + (since == null ? "" : $"since={Uri.EscapeDataString(since)}&") + $"skip={skip}&top={PageSize}";
                var page = await _client.SendAsync(HttpMethod.Get, uri, null) as JArray ?? new JArray();
                foreach (var row in page.OfType<JObject>().Select(MobileServiceClient.NormalizeSystemProperties))
                {
                    var updatedAt = row[MobileServiceSQLiteStore.UpdatedAtColumn];
                    if (updatedAt != null && updatedAt.Type != JTokenType.Null)
                    {
                        var stamp = updatedAt.Type == JTokenType.Date
                            ? updatedAt.ToObject<DateTimeOffset>()
                            : DateTimeOffset.Parse((string)updatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
                        if (latest == null || stamp > latest)
                            latest = stamp;
                    }
                    var deleted = row[MobileServiceSQLiteStore.DeletedColumn];
                    var isTombstone = deleted?.Type == JTokenType.Boolean && (bool)deleted;
                    // The Azure Mobile Apps client turns the pull query's filter into an OData
                    // $filter that the server applies. This stub downloads every row in the
                    // requested pages and checks the filter locally. It stores any row that passes
                    // the filter, and it always stores deletion tombstones.
                    if (isTombstone || !(query is MobileServiceTableQuery<T> filter) || !filter.IsFiltered || filter.Matches(ToItem(store.Normalize(TableName, row))))
                        store.ApplyServerRow(TableName, row);
                }
                if (page.Count < PageSize)
                    break;
                skip += page.Count;
            }
            if (queryId != null && latest != null)
                store.SetConfig(tokenKey, latest.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        }
    }
}
