using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LorroMex.Core.Configurations;
using LorroMex.Core.Logging;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Secretariat.Core.Utilities;
using Secretariat.Shared.Messaging;
using Secretariat.Shared.Model;
using Secretariat.Core.Messages;
using GalaSoft.MvvmLight.Messaging;
using SimpleInjector;
using Environment = System.Environment;

namespace Secretariat.Core.Model
{
    public partial class DataStorage : IDataStorage, ISettingStore
    {
        #region Search Methods

        /// <summary>
        /// Builds one trait predicate, prefixed with logic (" and " or " or "), that is appended to
        /// an existing where clause. The logic parameter is null for the top-level filter, and then
        /// it falls back to the filter's ChainLogic. String values escape a single quote by
        /// doubling it. Non-string types insert GetQueryValue unquoted, and TraitId is always
        /// quoted but never escaped.
        /// </summary>
        private string GetFilterWhereClause(TraitFilter filter, string traitDataTable, string logic = null)
        {
            if (logic == null)
                logic = filter.ChainLogic == LogicOperator.And
                    ? " and "
                    : " or ";

            var queryValue = filter.GetQueryValue();

            if (filter.TraitDataType == DataType.String)
            {
                switch (filter.Comparison)
                {
                    case Comparison.Equal:
                    case Comparison.NotEqual:
                        // non-indexed values are wrapped in quotes
                        queryValue = $"'{queryValue?.Replace("'", "''")}'";
                        break;
                    case Comparison.Contains:
                    case Comparison.DoesNotContain:
                        // like is wrapped in single quotes and the value is bookended with % 
                        queryValue = $"'%{queryValue?.Replace("'", "''")}%'";
                        break;
                    // "Not set" means the form has no row at all for this trait. Because this case
                    // returns early, any nested filters are ignored.
                    case Comparison.IsNullOrEmpty:
                        // form trait is not set
                        return
                            $"{logic} not exists (select * from {traitDataTable} where {traitDataTable}.{nameof(TraitFilter.TraitId)} = '{filter.TraitId}' and FormData.id = {traitDataTable}.{nameof(StringTraitData.FormDataId)})";
                    case Comparison.IsNotNullOrEmpty:
                        // Pairs with GetComparisonOperator, whose text for this case already holds
                        // the full right side, so no value follows it.
                        queryValue = string.Empty;

                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            var nestedFilter = string.Empty;
            if (filter.NestedFilters != null && filter.NestedFilters.Count > 0)
            {
                // Only the first nested subfilter gets the opening "(" and its logic. Later
                // subfilters fall back to their own ChainLogic. The closing ")" is added once
                // after the loop.
                string nestedLogic = null;
                if (filter.NestedLogic.HasValue)
                    nestedLogic = filter.NestedLogic.Value == LogicOperator.Or ? "or (" : " and (";
                foreach (var subFilter in filter.NestedFilters)
                {
                    nestedFilter += GetFilterWhereClause(subFilter, traitDataTable, nestedLogic);
                    nestedLogic = null;
                }
                if (filter.NestedLogic.HasValue)
                    nestedFilter += ")";
            }

            string traitValueColumn;

            switch (filter.TraitDataType)
            {
                case DataType.FormData:
                    traitValueColumn = nameof(FormDataTraitData.ValueId);
                    break;
                default:
                    traitValueColumn = nameof(StringTraitData.Value);
                    break;
            }

            return
                $"{logic}({traitDataTable}.{nameof(TraitFilter.TraitId)} = '{filter.TraitId}' and ({traitDataTable}.{traitValueColumn} {GetComparisonOperator(filter)} {queryValue}{nestedFilter}))";
        }

        private string GetComparisonOperator(ITraitFilter filter)
        {
            switch (filter.Comparison)
            {
                case Comparison.Equal:
                    return "=";
                case Comparison.GreaterThan:
                    return ">";
                case Comparison.LessThan:
                    return "<";
                case Comparison.GreaterThanOrEqual:
                    return ">=";
                case Comparison.LessThanOrEqual:
                    return "<=";
                case Comparison.Contains:
                    return "like";
                case Comparison.DoesNotContain:
                    return "not like";
                case Comparison.IsNotNullOrEmpty:
                    return
                        $"is not null and {ReservedTraitData.GetTableType(filter.TraitDataType).ToFriendlyName()}.Value != ''";
                case Comparison.IsNullOrEmpty:
                    return $"is null or {ReservedTraitData.GetTableType(filter.TraitDataType).ToFriendlyName()}.Value = ''";
                case Comparison.NotEqual:
                    return "!=";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Created and Updated flip the descending flag, so by default the newest rows come first.
        /// Smart returns an empty string and leaves ordering to ToSearchResult.
        /// </summary>
        private static string GetOrderBy(SortOption sortOption, bool descending, string sortTableName, string nameColumn)
        {
            string sortBy;
            switch (sortOption)
            {
                case SortOption.Name:
                    sortBy = $"{sortTableName}.{nameColumn}";
                    break;
                case SortOption.Created:
                    sortBy = $"{nameof(FormData)}.{nameof(FormData.LocalCreated)}";
                    descending = !descending;
                    break;
                case SortOption.Updated:
                    sortBy = $"{nameof(FormData)}.{nameof(FormData.LocalUpdated)}";
                    descending = !descending;
                    break;
                case SortOption.Smart:
                    sortBy = null;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(sortOption), sortOption, null);
            }

            if (sortBy == null)
                return string.Empty;

            var orderBy = Environment.NewLine + $"order by {sortBy}";

            if (sortOption == SortOption.Name)
                orderBy += " COLLATE NOCASE";

            if (descending)
                orderBy += " desc";

            return orderBy;
        }

        /// <summary>
        /// Every column is aliased as 'Alias.Property', so the store can map each table into its
        /// own nested JObject. When a type repeats, it is numbered from the second use: for
        /// FormData, FormData twice the aliases are FormData and FormData_2.
        /// </summary>
        private static string GetSelectColumns(params Type[] tableTypes)
        {
            // explicit object type mapping for data tables to JObject
            var result = new StringBuilder();
            var aliases = new Dictionary<Type, int>();
            foreach (var tableType in tableTypes)
            {
                string tableAlias;
                if (aliases.ContainsKey(tableType))
                {
                    aliases[tableType]++;
                    tableAlias = $"{tableType.Name}_{aliases[tableType]}";
                }
                else
                {
                    aliases.Add(tableType, 1);
                    tableAlias = tableType.Name;
                }

                var tableProperties = tableType.GetRuntimeProperties();
                foreach (var property in tableProperties)
                {
                    if (property.CustomAttributes.FirstOrDefault(a => a.AttributeType == typeof(JsonIgnoreAttribute)) !=
                        null)
                        continue;
                    var aliasedProperty = $"{tableAlias}.{property.Name}";
                    result.AppendFormat(aliasedProperty + " as '" + aliasedProperty + "'");
                    if (result.Length > 0)
                        result.Append(", ");
                }
                result.AppendLine();
            }
            // Removes the trailing comma and separator that the loop leaves after the last column.
            return result.ToString().Trim().Trim(',');
        }

#if MOBILE
        private async Task<string> CreateStringSearchWhereClause(IReadOnlyCollection<string> searchStrings, IReadOnlyCollection<Form> formFilters, bool includeStringTraitData)
        {
            var whereClause = $"{nameof(FormData)}.{nameof(FormData.Id)} in (select distinct {nameof(FormData)}.{nameof(FormData.Id)} from {nameof(FormData)} inner join {nameof(StringTraitData)} on {nameof(FormData)}.{nameof(FormData.Id)} = {nameof(StringTraitData)}.{nameof(StringTraitData.FormDataId)} ";
            whereClause += $" inner join {nameof(FormTrait)} ft on {nameof(StringTraitData)}.{nameof(StringTraitData.TraitId)} = ft.{nameof(FormTrait.TraitId)}  ";

            if (includeStringTraitData)
            {
                var formTraits = await FetchStringFormTraits();

                if (formFilters != null && formFilters.Any())
                {
                    // apply a form filter
                    var formTraitFilterClause = string.Empty;
                    foreach (var formFilter in formFilters)
                    {
                        var formDescendents = await GetFormAncestors(formFilter.Id);

                        if (formTraitFilterClause.Length > 0)
                        {
                            // bundle up the form filters
                            formTraitFilterClause += " or ";
                        }

                        formTraitFilterClause +=
                            $" ft.{nameof(FormTrait.FormId)} in ('{formFilter.Id}'{FetchAncestorIdString(formDescendents)}){Environment.NewLine}";
                    }

                    whereClause += $"{Environment.NewLine} where({formTraitFilterClause}) ";
                }

                // When there are no form filters there is no "where" before this "and". The whole
                // clause then depends on a where already being present.
                whereClause += $" and ft.{nameof(FormTrait.IsSearchable)} = 1 and";

                whereClause = AppendWhereMatchesStringClause(searchStrings, whereClause, nameof(StringTraitData), nameof(StringTraitData.Value));
            }
            else
            {
                whereClause += $" where ft.{nameof(FormTrait.IsSearchable)} = 1 and ";

                whereClause = AppendWhereMatchesStringClause(searchStrings, whereClause, nameof(StringTraitData), nameof(StringTraitData.Value));
            }

            whereClause += ") ";

            return whereClause;
        }
#endif

        /// <summary>
        /// With several terms, every term must match (and). The first term must match at the start
        /// of the value, and later terms may match anywhere. A single term matches at the start of
        /// the value or at the start of any word after a space. For example, "ann" matches "Anna"
        /// and "Mary Annette". The collection must not be empty, because First would throw.
        /// </summary>
        private static string AppendWhereMatchesStringClause(IReadOnlyCollection<string> searchStrings, string whereClause,
            string traitDataTable, string valueColumn)
        {
            if (searchStrings.Count > 1)
            {
                whereClause += " (";
                int c = 0;
                foreach (var searchString in searchStrings)
                {
                    var wildCardValue = $"'{searchString?.Replace("'", "''")}%'";
                    if (c > 0)
                        wildCardValue = $"'%{searchString?.Replace("'", "''")}%'";

                    whereClause += $"{traitDataTable}.{valueColumn} like {wildCardValue} ";
                    c++;
                    if (c < searchStrings.Count)
                        whereClause += "and ";
                    else
                        whereClause += ")";
                }
            }
            else
            {
                var searchString = searchStrings.First().Trim().Replace("'", "''");
                whereClause +=
                    $" ({traitDataTable}.{valueColumn} like '{searchString}%' or {traitDataTable}.{valueColumn} like '% {searchString}%')";
            }

            return whereClause;
        }   

#if MOBILE
        private async Task<string> GetFormFilterWhereClause(IReadOnlyCollection<Form> formFilters, string formId = null)
        {
            // note: form is not dependent on the searchString - i.e. do not apply results from string filter
            var formAncestors = await GetFormAncestors(formId);

            // Both the given form and its ancestors match. FetchAncestorIdString supplies the
            // extra ids that follow.
            var whereClause =
                $"{Environment.NewLine}where ({nameof(FormData)}.{nameof(FormData.FormId)} is '{formId}'{FetchAncestorIdString(formAncestors)})";
            foreach (var formFilter in formFilters)
            {
                var formDescendents = await GetFormAncestors(formFilter.Id);

                var descendentIds = new List<string> { formFilter.Id };
                descendentIds.AddRange(formDescendents.Select(d => d));

                var ids = string.Empty;
                foreach (var id in descendentIds)
                {
                    if (ids.Length > 0)
                        ids += ", ";
                    ids += $"'{id}'";
                }

                whereClause += $"{Environment.NewLine}or ({nameof(FormData)}.{nameof(FormData.FormId)} in ({ids}))";
            }
            return whereClause;
        }

        private async Task<ICollection<FormDataSearchResult>> ToSearchResult(CancellationToken cancellationToken, IEnumerable<JObject> queryResult, SortOption sort,
            string searchString, IReadOnlyCollection<string> searchStrings = null)
        {
            // note: querying a joined query should give us a TraitData JObject and a FormData JObject. (see nameof(DataStorage.NonTestFilter))
            var results = new Dictionary<string, FormDataSearchResult>();
            foreach (var jObj in queryResult)
            {
                if (jObj["FormData_1"] is JObject sourceFormData)
                {
                    // Rows whose first FormData has IsTestData set are skipped.
                    if (sourceFormData["IsTestData"].Value<bool>())
                        continue;
                }

                var traitData = new TraitData(jObj["TraitData_1"].ToString());
                var formData = new FormData(jObj["FormData_2"].ToString());

                var meta = await GetMetaData(formData);
                // A joined query returns one row for each trait value. Later rows for the same
                // form only add their trait data, and TryAdd keeps the first value for a trait id.
                if (results.ContainsKey(formData.Id))
                {
                    results[formData.Id].TraitData.TryAdd(traitData.TraitId, traitData);
                    continue;
                }

                var result = new FormDataSearchResult(formData, new Dictionary<string, TraitData>(), searchString, searchStrings);
                results.Add(formData.Id, result);
                result.FormName = meta.FormName;

                result.TraitData.Add(traitData.TraitId, traitData);

                if (!string.IsNullOrWhiteSpace(meta.FormColor) && meta.FormColor.StartsWith("#")) // color is a hex value
                {
                    var color = Color.FromHex(meta.FormColor);
                    result.CoverColor = color;
                }

                if (!string.IsNullOrEmpty(meta.FormCoverImageUri))
                {
                    // parse the stored UUID
                    if (Guid.TryParse(meta.FormCoverImageUri, out var attachmentId))
                    {

                        var attachment = await LookupAsync<TraitDataAttachment>(attachmentId.ToString());
                        result.FormImageSource = attachment.Uri;
                    }
                    else if (meta.FormCoverImageUri.StartsWith("icon_"))
                    {
                        result.FormIconUri = meta.FormCoverImageUri;
                    }
                }
            }

            // sort and set the sort key
            switch (sort)
            {
                case SortOption.Smart:
                    var sortableResults = results.Values.ToList();
                    sortableResults.Sort();
                    return sortableResults;
                case SortOption.Created:
                    // The SQL order by for Created and Updated already sets the direction, so
                    // the row order is kept here.
                    return results.Values.ToList();
                case SortOption.Updated:
                    return results.Values.ToList();
                case SortOption.Name:
                    // For Name, SortKey is set to the form name before the default Sort.
                    var nameSortable = results.Values.Select(r => { r.SortKey = r.FormName; return r; }).ToList();
                    nameSortable.Sort();
                    return nameSortable;
                default:
                    throw new ArgumentOutOfRangeException(nameof(sort), sort, null);
            }
        }
#endif

        #endregion

        protected async Task InitLocalStoreAsync(bool reinitialize = false)
        {
            if (reinitialize)
                MobileServiceClient.CreateTableDefinition<StringTraitData>();
            var path = System.IO.Path.Combine(Locations.LocalUserAppDataRoot, OfflineDbName + DbExtension);

            var store = _sqlitestore = new MobileServiceSQLiteStore(path);  
            // The store tracks local and server operations only when the sync context was already
            // initialized. A first-time initialization uses the default tracking options.
            if (Client.SyncContext.IsInitialized)
                await Client.SyncContext.InitializeAsync(store, StoreTrackingOptions.NotifyLocalAndServerOperations);
            else
                await Client.SyncContext.InitializeAsync(store);
            // The handler is attached only after InitializeAsync has completed.
            store.InitializationFailed += Store_InitializationFailed;

            Logger.Info($"local data store uses db version {await store.GetStoreVersionAsync()}");

#if MOBILE
            await CreateIndices();
#endif

            var syncTypes = GetSynchronizableTypes();
            foreach (var syncType in syncTypes) 
            {
                // Each pull is started without being awaited.
                GetPullMethod(syncType).Invoke(this, new object[] {});
            }

            // The tenant's app data objects, kept by AppDataObjects.Save, are loaded for the next use.
            AppDataObjects.UpdateCurrent(AppDataObjects.Deserialize((await GetSettingsAsync(nameof(AppDataObjects), null)).FirstOrDefault()?.StringValue));
        }

        public async Task<long> GetLocalCount<T>() where T : DataObject
        {
            // ensures we're initialized
            await EnsureInit();

            var table = GetTable<T>();
            // Loads every row just to count them, so the cost grows with the size of the table.
            var rows = await table.CreateQuery().ToListAsync();
            return rows.LongCount();
        }

#if MOBILE
        private async Task CreateIndices()
        {
            await StoreIndices();
            IndexPathWhenOpened(FormsMetaDataBlobName);
        }
#endif

        private void Store_InitializationFailed(object sender, System.IO.ErrorEventArgs e)
        {
            Logger.Error("Failed to initialize the local store", e.GetException());
        }

        public async Task<List<FormTrait>> GetSummaryFormTraits(string formId)
        {
            return (await GetFormTraits(formId)).Where(t => t.IsSummaryItem).ToList();
        }

        public Task<IEnumerable<T>> FetchAllAsync<T>()
            where T : DataObject
        {
            return GetTable<T>().CreateQuery().ToEnumerableAsync();
        }        

        #region Sync Methods

        public Task PullTable<T>() where T : DataObject
        {
            return PullTableAsync<T>();
        }

        public async Task PullTableAsync<T>() where T : DataObject
        {
            Logger.PlatformLogger.Log(LogLevel.Info, $"pulling from remote table: {typeof(T).Name})");

            var table = GetTable<T>();

            // The query id is the incremental-sync key. It is the same for every pull of a table,
            // so each table keeps one delta-sync watermark.
            var queryId = $"typeof({typeof(T).Name})-{table.TableName}-no query for non-DataObjects";
            
            await table.PullAsync(queryId, table.CreateQuery());
        }       

        public long PendingSyncOperations => Client.SyncContext.PendingOperations;

        public bool SyncInProgress { get; private set; }

        public async Task SynchronizeAsync()
        {
            await EnsureInit();

            // This flag only keeps out overlapping calls on the same instance. It is not a lock,
            // so two threads that check it at the same moment can both pass.
            if (SyncInProgress)
                return;

            SyncInProgress = true;
            Logger.Info("Syncing server and store...");

            try
            {
                // Local changes are pushed before anything is pulled. Pulling a table that still
                // has pending local operations would otherwise force an implicit push.
                await Client.SyncContext.PushAsync();
#if MOBILE
                await ApplyMetaDataAsync();
#endif

                foreach (var syncType in GetSynchronizableTypes())
                {
                    // Invoke returns the pull Task, which is awaited so pulls run one at a
                    // time in the sorted order and their exceptions reach the catch below.
                    await (Task)GetPullMethod(syncType).Invoke(this, new object[] {});
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Messenger.Default.Send(new DataSyncFailure());
            }
            finally
            {
                Logger.Info("Syncing complete.");
                SyncInProgress = false;
                Messenger.Default.Send(new DataSyncMessage());
            }
        }

        /// <summary>
        /// Closed generic MethodInfos are cached per type, so reflection runs once for each table.
        /// </summary>
        private MethodInfo GetPullMethod(Type syncType)
        {
            if (_pullMethods.ContainsKey(syncType))
                return _pullMethods[syncType];

            var method = PullMethod.MakeGenericMethod(syncType);
            _pullMethods.Add(syncType, method);
            return method;
        }

        /// <summary>
        /// This looks up the generic method definition by name, so PullTableAsync must stay the
        /// only method with that name. An overload would make First pick unpredictably.
        /// </summary>
        private MethodInfo PullMethod => _pullMethod ?? (_pullMethod = GetType().GetRuntimeMethods()
            .First(m => m.Name == nameof(PullTableAsync)));

        private static IEnumerable<Type> GetSynchronizableTypes()
        {
            return _syncTableTypes ?? (_syncTableTypes = FindSyncTableTypes());
        }

        /// <summary>
        /// Every exported, non-abstract, non-generic DataObject type in this assembly is synced,
        /// except Tenant. A new DataObject type becomes a synced table without being registered.
        /// </summary>
        private static IEnumerable<Type> FindSyncTableTypes()
        {
            // note: must be sorted and have Forms first because when we pull the FormMetaData Json is parsed for TraitFormData
            var types = typeof(DataStorage).GetTypeInfo().Assembly.ExportedTypes
                .Select(t => t.GetTypeInfo())
                .Where(t => typeof(DataObject).GetTypeInfo().IsAssignableFrom(t))
                .Where(t => !t.IsAbstract && t.AsType() != typeof(Tenant))
                .Where(t => !t.ContainsGenericParameters)
                .Select(t => t.AsType()).ToList();

            // Fixed pull order: Form, Trait, FormTrait, User, FormData, then the rest by ordinal
            // name. Forms must come first because pulling parses the form metadata JSON for
            // TraitFormData. Moving a type in this list changes what exists locally when later
            // tables are pulled.
            types.Sort((type, type1) =>
            {
                if (type == typeof(Form))
                    return -1;
                if (type1 == typeof(Form))
                    return 1;

                if (type == typeof(Trait))
                    return -1;
                if (type1 == typeof(Trait))
                    return 1;

                if (type == typeof(FormTrait))
                    return -1;
                if (type1 == typeof(FormTrait))
                    return 1;

                if (type == typeof(User))
                    return -1;
                if (type1 == typeof(User))
                    return 1;

                if (type == typeof(FormData))
                    return -1;
                if (type1 == typeof(FormData))
                    return 1;

                // Types outside the five named ones are ordered by name with an ordinal compare,
                // so their order does not depend on culture.
                return string.Compare(type.Name, type1.Name, StringComparison.Ordinal);
            });
            return types;
        }

        #endregion

        private Trait ToCachedTrait(JObject json)
        {
            var trait = json.ToObject<Trait>();
            _cache.Add(trait);
            return trait;
        }

        #region Form Traits

        private async Task<FormTrait> LookupFormTrait(Trait trait, Form form)
        {           
            await EnsureInit();

            var formTraits =
                await GetTable<FormTrait>()
                    .CreateQuery()
                    .Where(f => f.TraitId == trait.Id && f.FormId == form.Id)
                    .ToEnumerableAsync();

            return formTraits.FirstOrDefault();
        }

        async Task<IList<Form>> IDataStorage.GetRelatedForms(Form form)
        {
            // cache related form trait queries; forms don't change (yet)
            if (_relatedFormsCache.ContainsKey(form))
                return _relatedFormsCache[form].ToArray();

            var relatedForms = new List<Form>();
            var formDataTraits = await GetFormDataTraits();
            foreach (var trait in formDataTraits)
            {
                var traitFormTraits = await GetFormTraits(trait);
                foreach (var formTrait in traitFormTraits)
                {
                    if (formTrait.FormId == form.Id)
                        continue;

                    // The target form id is taken first from the form trait's metadata, then from
                    // the trait's own, and finally from the owning form in the form trait
                    // metadata.
                    var traitFormId = ReservedMetaData.GetFormDataTraitFormId(formTrait) ??
                                      ReservedMetaData.GetFormDataTraitFormId(trait);

                    // trait meta data by default belongs to the owner form
                    traitFormId = traitFormId ?? ReservedMetaData.GetFormTraitMetaData(formTrait)?.FormId;

                    if (traitFormId == null)
                    {
                        Logger.Warn($"Trait '{trait.Name}' did not specify a form type");
                        continue;
                    }

                    // the known form traits are not used in this form, 
                    if (traitFormId != form.Id && !IsDescendent(form, traitFormId) || relatedForms.FirstOrDefault(f => f.Id == formTrait.FormId) != default)
                        continue;

                    var relatedForm = await LookupAsync<Form>(formTrait.FormId);
                    // A form is added only when no form already collected is a descendant of it.
                    if (relatedForms.Count(f => IsDescendent(relatedForm, f.Id)) <= 0)
                        relatedForms.Add(relatedForm);
                }
            }

            _relatedFormsCache[form] = relatedForms.Distinct().ToList();
            return _relatedFormsCache[form].ToArray();
        }
        #endregion
    }
}
