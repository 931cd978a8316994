using LorroMex.Core.Configurations;
using LorroMex.Logging;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Secretariat.Core.Auth;
using Secretariat.Core.ViewModel;
using Secretariat.Shared.Model;
using SimpleInjector;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static Secretariat.Core.CoreConstants;


namespace Secretariat.Core.Model
{
    /// <summary>
    /// Wraps MobileServiceClient / MobileServiceSyncTable to enforce availability of a synced db.
    ///
    /// Use Init() to instantiate and initialize the data store before other functions can be used.
    /// Init() will be called implicitly in any public APIs, but initialization (for bulk data in particular)
    /// can take a really long time, so be proactive about calling it up-front.
    ///
    /// NOTE that Init() declares that it can throw exceptions, but you must deal with them - we should not be
    /// spitting exceptions into the ether. PushAsync() and PullAsync in particular can throw exceptions that are
    /// basically "non-catchable" from within .NET - the only way to observe them appears to be by adding event
    /// handlers directly to the rest api. (They're unhandled realtive to our code, basically.)
    ///
    /// Deleted Rows - right now, when rows are deleted from the server, they are not deleted locally.
    ///                This in turn means that a full purge and reinit of the local db will restore
    ///                those local rows.
    /// Logging - It would be nice if there was some way to disable the out of the box sql logging perf for
    ///           non-log builds. Unfortunately the logging is a link function, meaning it has to be configured
    ///           as aprt of the ctor, and because of the way we construct this obejct (DI ctor), it's too late
    ///           to configure the link at that point.
    /// </summary>
    public partial class DataStorage : IDataStorage, ISettingStore
    {
        public const string OfflineDbName = "secretariat";
        public const string DbExtension = ".db";
        private readonly IAuthenticationController _authController;
        private readonly DataObjectCache _cache;
        internal const string TraitTablePrefixSeparator = "_";
        public const int DefaultQueryLimit = 300;

        MobileServiceSQLiteStore _sqlitestore;
        readonly object _lock = new object();
        bool _synchronized;
        MethodInfo _pullMethod;
        readonly Stopwatch _syncTimer = new Stopwatch();
        private readonly Dictionary<string, IList<string>> _childFormIdCache = new Dictionary<string, IList<string>>();
        readonly Dictionary<Type, MethodInfo> _pullMethods = new Dictionary<Type, MethodInfo>();
        private readonly Dictionary<Form, IList<Form>> _relatedFormsCache = new Dictionary<Form, IList<Form>>();
        static IEnumerable<Type> _syncTableTypes;
        private Task _initTask;
        private bool _reinitialize;
        private Tenant _initializedTenant;
        private DataStorageSeedManager _dataSeedManager;

        public DataStorage(
            IMobileServiceClient client,
            IAuthenticationController authController, 
            ILocations locations, 
            IApplication app, 
            ILogger logger)
        {
            _authController = authController;
            _authController.AuthorizationStatusChanged += OnAuthStatusChanged;
            Client = client;
            Locations = locations;
            Logger = logger;
            App = app;
            _cache = new DataObjectCache(this);
        }

        private void OnAuthStatusChanged(object sender, EventArgs e)
        {
            // If we are initialized and our db matches our logged in user, return.
            if (_initializedTenant != null)
            {
                // The database is kept as long as the active tenant id still matches the tenant it
                // was set up for.
                if (_authController.ActiveTenant?.Id == _initializedTenant.Id)
                {
                    return;
                }

                // We are logged out, but our db has a tenant
                if (_authController.ActiveTenant == null && _initializedTenant == null)
                {
                    return;
                }
            }

            
            Logger.Info("Invalidating database init after auth status changed");
            
            // Caches are cleared before the lock is taken, so they are cleared even while another
            // thread holds it.
            _cache.InvalidateAll();
            _childFormIdCache.Clear();

            lock (_lock)
            {
                _synchronized = false;
                _reinitialize = true;
                // Dropping the init task makes the next use run the setup again for the new
                // tenant.
                _initTask = null; // will be reinitialized on next use
                AppDataObjects.Current = null;
                ReservedTraits.IxriVan = null;
            }
        }

        /// <summary>
        /// The connected client.
        /// </summary>
        public IMobileServiceClient Client { get; }

        /// <summary>
        /// The Configured Locations to use.
        /// </summary>
        public ILocations Locations { get; }

        /// <summary>
        /// Access to the running app.
        /// </summary>
        public IApplication App { get; }

        /// <summary>
        /// Index Trait objects that are IsDataType FormData
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<Trait>> GetFormDataTraits()
        {
            return await GetTable<Trait>()
                .CreateQuery()
                .Where(t => t.DataType == DataType.FormData)
                .ToEnumerableAsync();
        }

        /// <summary>
        /// Get all form traits describing the provided trait
        /// </summary>
        /// <param name="trait"></param>
        /// <returns></returns>
        public Task<IEnumerable<FormTrait>> GetFormTraits(Trait trait)
        {
            return GetTable<FormTrait>()
                .CreateQuery()
                .Where(f => f.TraitId == trait.Id)
                .ToEnumerableAsync();
        }

        /// <summary>
        /// The time since last sync, or TimeSpan.Max if no sync is running.
        /// </summary>
        public TimeSpan LastSync => _syncTimer.IsRunning ? _syncTimer.Elapsed : TimeSpan.MaxValue;

        /// <summary>
        /// Retrieve all forms that share the same ParentId as <param name="form"/>
        /// </summary>
        /// <param name="form"></param>
        /// <returns></returns>
        public async Task<IList<Form>> GetRelatedForms(Form form)
        {
            if (form == null) return new List<Form>();
            // The cache is keyed by the Form instance, so a different object for the same form
            // misses it.
            if (_relatedFormsCache.TryGetValue(form, out var forms) && forms != null)
                return forms;

            IList<Form> formList;
            if (form.ParentId != null)
            {
                /**
                 * Due to possible default form values being used, this might cause the offline sync to mixup some
                 * trait data since values might exist in tables that don't actually belong to the form.
                 */
                var parentForm = await LookupAsync<Form>(form.ParentId);
                // A child form returns every child of its parent, which includes itself.
                formList = (await GetChildForms(parentForm)).ToList(); //GetChildForms will cache_parentForm, so we wont call GetRelatedForms again since it caches the result of parentForm
            }
            else formList = new List<Form>() { form };

            _relatedFormsCache[form] = formList;

            return _relatedFormsCache.TryGetValue(form, out formList) ? formList : null; //only way this is null is if the cache was concurrently cleared between the line before and this one
        }

        /// <summary>
        /// Log instance.
        /// </summary>
        public ILogger Logger { get; }

        /// <summary>
        /// Retrieve a FormTrait which describes the Trait how it relates to the provided Form
        /// </summary>
        /// <param name="form"></param>
        /// <param name="trait"></param>
        /// <returns></returns>
        public async Task<FormTrait> GetFormTrait(Form form, Trait trait)
        {
            var traits = await GetFormTraits(form.Id, form);
            return traits.FirstOrDefault(t => t.TraitId == trait.Id);
        }

        public Task<IEnumerable<FormTrait>> GetFormTraits(Form form)
        {
            return GetFormTraits(form.Id, form);
        }

        public Task<IEnumerable<FormTrait>> GetFormTraits(string formId)
        {
            return GetFormTraits(formId, null);
        }

        public async Task<IEnumerable<FormTrait>> GetFormTraits(string formId, Form form, bool includeTraits = false)
        {
            return await GetTable<FormTrait>()
                .CreateQuery()
                .Where(f => f.FormId == formId)
                .ToEnumerableAsync();
        }

#if MULTI_DATABASE
        /// <summary>
        /// Retrieve all child forms of the provided form
        /// </summary>
        /// <param name="form"></param>
        /// <param name="recurse">Indicates whether the child form should do a recursive lookup of ALL children rather than direct children</param>
        /// <returns></returns>
        public async Task<ICollection<Form>> GetChildForms(Form form, bool recurse = false)
        {
            IList<Form> formList = new List<Form>();
            var start = DateTimeOffset.Now;
            var traits = await GetTable<FormTrait>()
                .Where(f => f.TraitId == SystemTraits.ChildForms.ToId() && f.FormId == form.Id)
                .ToEnumerableAsync();

            var trait = traits.FirstOrDefault();
            IList<string> formIds;

            var database = this;
            // Child forms take the parent form's database when the form has a parent.
            if (form.ParentId != null) {
                var parent = await LookupAsync<Form>(form.ParentId);
                database = parent.Database;
                if (database != this)
                    Logger.Info($"[{form.Id}:{form.Name}] setting child form database to parent form database {database}");
            }

            if (trait == null) 
                return formList; // no children

            // Child ids are cached per form.
            if (_childFormIdCache.TryGetValue(form.Id, out formIds))
            {
                foreach (var id in formIds)
                {
                    var childform = await LookupAsync<Form>(id);
                    // Cached children that are gone or have no database are skipped.
                    if (childform?.Database == null) continue;
                    childform.Database = database;
                    if (recurse)
                    {
                        foreach( var c in await GetChildForms( childform, recurse )) 
                            if( c != null && c.DatabaseId != null && c.Id != null ) 
                                formList.Add( c );
                    }
                    else
                    {
                        if( childform != null && childform.DatabaseId != null && childform.Id != null )
                            formList.Add( childform );
                    }
                }
                return formList;
            }

            var childFormTrait = await LookupAsync<Trait>(SystemTraits.ChildForms);

            trait.Trait = childFormTrait;
            trait.Form = form;

            var data = await GetTraitData(trait, form.FormData);

            var ids = data?.StringBlob;
            // The loaded data is appended to the form's data in memory, on every call that reaches
            // this point.
            form.FormData.TraitData.Add(data);
            if (ids?.Length > 0)
            {
                // Child ids are stored as one comma-separated string; an empty string means no
                // children.
                var s = ids.Split(',').ToList();
                formIds = new List<string>();
                foreach (var id in s)
                {
                    var childform = await LookupAsync<Form>(id);
                    if (childform == null) continue;
                    // Ids from other databases are kept in the cache even though those forms are
                    // left out of the result.
                    formIds.Add(childform.Id);
                    if (database.Id != childform.DatabaseId) continue; // skip forms from other dbs
                    database.AddLocalRelationships(childform);
                    if (recurse)
                    {
                        var grandchildren = await database.GetChildForms(childform, recurse);
                        foreach (var c in grandchildren)
                        {
                            formList.Add(c);
                            database.AddLocalRelationships( c ); // grandchild
                        }
                    }
                    else
                    {
                        formList.Add(childform);
                        database.AddLocalRelationships(childform); // grandchild
                    }
                }
                _childFormIdCache[form.Id] = formIds;
            }
            var duration = DateTimeOffset.Now - start;
            Logger.Debug($"GetChildForms({form.Id}) took {(int)duration.TotalMilliseconds}");
            return formList;
        }

#endif
        /// <summary>
        /// Lookup a list of TraitData for the provided FormData
        /// </summary>
        /// <param name="formData"></param>
        /// <returns></returns>
        async public Task<ICollection<TraitData>> GetTraitData(FormData formData)
        {
            var traits = await GetTraits(formData.FormId);
            // For all traits that could pertain to this form data...
            var firstTasks = traits.Select(trait => GetTraitData(trait, formData));
            var traitDatas = (await Task.WhenAll(firstTasks)).Where(t => t != null).ToList();
#if MULTI_DATABASE

            // When the reads found as many items as the form data already holds, those reads are
            // returned directly.
            if (formData.TraitData.Where(t => t != null).Count() == traitDatas.Count) return traitDatas;
            /**
             * in this case, there seem to be one or more nulls from the above trait tasks and
             * so we have the following code that prevents a NPE
             */
            bool multiTrait = formData.Form == null ? false : await formData.Form.IsMultiTrait(this);
            // Entries already in memory but not found by the reads are only added for multi-trait
            // forms.
            if (!multiTrait) return traitDatas;

            foreach (var td in Enumerable.Where(formData.TraitData, trait => trait != null && !traitDatas.Contains(trait)))
            {
                traitDatas.Add(td); //defaults that arent considered a true trait are only the formtraits
            }
#endif

            return traitDatas;
        }

        /// <summary>
        /// Lookup the TraitData object for the provided trait and FormData
        /// </summary>
        /// <param name="trait"></param>
        /// <param name="formData"></param>
        /// <returns></returns>
        public async Task<TraitData> GetTraitData(Trait trait, FormData formData)
        {
            var query = BuildTraitDataQuery(trait, formData, trait.DataType.GetTableType());
            var rows = await GetTable(trait.DataType.GetTableType()).ReadAsync(query);
            // If we can't find data, don't create it yet, as it will be created when user fills out a trait
            var token = (JObject) rows.FirstOrDefault();
            if (token == null) return null;
            return (TraitData)token.ToObject(trait.DataType.GetTableType());
        }

        /// <summary>
        /// Async locate an object in the db with the provided ID.
        /// </summary>
        /// <param name="id">Id of the object.</param>
        /// <typeparam name="T"></typeparam>
        /// <returns>The typed data object, or null if it cannot be found.</returns>
        public Task<T> LookupAsync<T>(string id) where T : DataObject
        {
            return _cache.Get<T>(id);
        }

        /// <summary>
        /// Lookup helper that uses the provided name of a known reserved object
        /// </summary>
        /// <param name="reservedName"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns>The typed data object, or null if it cannot be found.</returns>
        public async Task<T> LookupReservedAsync<T>(string reservedName) where T : DataObject
        {
            // A null name returns null; when several objects share the name, the first one's id is
            // used.
            if (reservedName == null)
                return null;

            // Get the ID from their Name.
            var query = GetTable<T>().CreateQuery()
                .Where(o => o.ReservedName == reservedName);
            var enumerable = await query.ToEnumerableAsync();
            var id = enumerable.FirstOrDefault()?.Id;
            if (id == null)
                return null;

            return await LookupAsync<T>(id);
        }

        /// <summary>
        /// Perform a lookup maximizing the use of the SQLProvider directly (offline)
        /// </summary>
        /// <param name="id"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        async internal Task<object> LookupAsync(string id, Type type)
        {
            // A null id returns null without querying.
            if (id == null)
                return null;
            var query = GetTable(type).CreateQuery()
                .Where(t => ((DataObject)t).Id == id);
            var array = await query.ToArrayAsync();

            if (array.Length == 0)
            {
                Logger?.Warn($"No results found looking up object {type.Name}:{id}");
                return null;
            }
            // More than one row for an id is logged as an error and treated the same as not found.
            if (array.Length > 1)
            {
                Logger?.Error($"Unexpected number of results looking up object {id} from {type.Name}:{id}");
                return null;
            }
            return array[0];
        }

        /// <summary>
        /// Locate all form data objects with the provided form
        /// </summary>
        /// <param name="form"></param>
        /// <returns></returns>
        public Task<List<FormData>> GetFormData(Form form)
        {
            return GetTable<FormData>()
                .CreateQuery()
                .Where(f => f.FormId == form.Id)
                .ToListAsync();
        }

        /// <summary>
        /// All forms in the database.
        /// </summary>
        public Task<List<Form>> GetForms()
        {
            return GetTable<Form>().CreateQuery().ToListAsync();
        }

        public Task<IEnumerable<T>> FetchAll<T>() where T : DataObject
        {
            return GetTable<T>().CreateQuery().ToEnumerableAsync();
        }

        /// <summary>
        /// Find all traits describing the provided form
        /// </summary>
        /// <param name="form"></param>
        /// <returns></returns>
        public Task<IEnumerable<Trait>> GetTraits(Form form)
        {
            return GetTraits(form.Id);
        }

        public async Task<IEnumerable<Trait>> GetTraits(string formId)
        {
            var formTraits = await GetTable<FormTrait>()
                .CreateQuery()
                .Where(f => f.FormId == formId)
                .ToEnumerableAsync();
            var lookupTasks = formTraits.Select(t => GetTable<Trait>().LookupAsync(t.TraitId));

            return await Task.WhenAll(lookupTasks);
        }

        /// <summary>
        /// Insert and synchronize with server immediately.
        /// </summary>
        /// <param name="dataobject"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public async Task Insert<T>(T dataobject) where T : DataObject
        {
            if (dataobject.GetType() != typeof(T))
            {
                await AsRuntimeType(nameof(Insert), dataobject);
                return;
            }
            await GetTable<T>().InsertAsync(dataobject);
            // The push sends every pending change in the sync context, not only this insert.
            await Client.SyncContext.PushAsync();
        }

        /// <summary>
        /// Update and synchronize with server immediately.
        /// </summary>
        /// <param name="dataobject"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public async Task Update<T>(T dataobject) where T : DataObject
        {
            await GetTable<T>().UpdateAsync(dataobject);
            await Client.SyncContext.PushAsync();
        }

        /// <summary>
        /// Delete and synchronize with server immediately.
        /// </summary>
        /// <param name="dataobject"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public async Task Delete<T>(T dataobject) where T : DataObject
        {
            if (dataobject.GetType() != typeof(T))
            {
                await AsRuntimeType(nameof(Delete), dataobject);
                return;
            }
            await GetTable<T>().DeleteAsync(dataobject);
            await Client.SyncContext.PushAsync();
        }

        // An object passed as a base type (e.g. TraitData) goes to the typed method of its own type, so its own table.
        private Task AsRuntimeType(string method, DataObject dataobject) =>
            (Task)typeof(DataStorage).GetMethod(method).MakeGenericMethod(dataobject.GetType()).Invoke(this, new object[] { dataobject });

        public void Save(string setting, string value)
        {
            // Blocks on the async save; a UI thread with a captured context can deadlock here.
            this.SaveSettingAsync(setting, null, value).Wait();
        }
        public void Save(string setting, object value)
        {
            this.SaveSettingAsync(setting, null, value).Wait();
        }

        /// <summary>
        ///  Legacy (early-stage) support for retrieving values. These functions
        ///  default the secondary key for you, but allow for searching on the primary key - so they
        ///  can miss values associated with a specific user + device.
        /// </summary>
        /// <param name="setting"></param>
        /// <returns></returns>
        public string Get(string setting)
        {
            // Blocks on the async read; settings are matched by primary key alone, with no user or
            // tenant check.
            var settings = GetSettingsAsync(setting, null).Result?.ToArray();
            if (settings == null || settings.Length == 0)
                return null;
            if( settings.Length > 1)
            {
                this.Logger.Error($"Multiple '{setting}' settings found ({settings.Length}). Using first.");
            }
            return settings[0].StringValue;
        }

        public T Get<T>(string setting)
        {
            var settings = this.GetSettingsAsync<T>(setting).Result?.ToArray();
            if (settings == null || settings.Length == 0)
                return default(T);
            if( settings.Length > 1)
            {
                this.Logger.Error($"Multiple settings ({settings.Length}) found matching {setting}. Using first.");
            }
            return settings[0].Value;
        }

        public async Task SaveSettingAsync<T>(string primaryKey, string secondaryKey, T value)
        {
            var setting = new TenantSetting<T>()
            {
                PrimaryKey = primaryKey,
                SecondaryKey = secondaryKey, 
                Value = value,
                UserId = _authController.IsAuthenticated ? _authController.ActiveUser.Id : AuthenticationConstants.TestUserId,
                TenantId = _authController.IsAuthenticated ? _authController.ActiveTenant.Id : AuthenticationConstants.TestTenantId
            };
            await SaveSettingAsync(setting);
        }
        /// <summary>
        /// Save a setting to the store.
        /// </summary>
        /// <param name="setting"></param>
        /// <returns></returns>
        public Task SaveSettingAsync(TenantSetting setting)
        {
            // insert or update depending on first time store of setting
            var table = GetTable<TenantSetting>();
            // A setting with no id is new: it is given its new-object values and inserted,
            // otherwise it is updated.
            if (setting.Id == null)
            {
                setting.InitializeNew();
                return table.InsertAsync(setting);
            }
            else
            {
                return table.UpdateAsync(setting);
            }
        }

        /// <summary>
        /// Retrieve the provided setting for the secondary key and active authenticated user.
        ///  This method is intended to be the default way we retrieve settings for specific users 
        ///  within a given tenant.
        /// </summary>
        /// <param name="primaryKey"></param>
        /// <param name="secondaryKey"></param>
        /// <returns></returns>
        public async Task<TenantSetting<T>> GetSettingAsync<T>(string primaryKey, string secondaryKey)
        {
            // Search for the setting with the same primarey key, belonging to same user (across any device they've logged into)
            var settingsTable = GetTable<TenantSetting<T>>();
            var result = await settingsTable
                .CreateQuery()
                .Where(t => t.PrimaryKey == primaryKey
                            && t.SecondaryKey == secondaryKey && t.UserId == _authController.ActiveUser.Id)
                .ToListAsync();
            return result.FirstOrDefault();
        }

        public Task<IEnumerable<TenantSetting<T>>> GetSettingsAsync<T>(string primaryKey)
        {
            return GetSettingsAsync<T>(primaryKey, null);
        }

        /// <summary>
        /// Async fetch an IEnumerable of TenantSetting<T> objects with the given primaryKey
        /// </summary>
        /// <param name="primaryKey"></param>
        /// <returns></returns>
        public async Task<IEnumerable<TenantSetting<T>>> GetSettingsAsync<T>(string primaryKey, string secondaryKey)
        {
            var settingsTable = GetTable<TenantSetting<T>>();
            var query = settingsTable
                .CreateQuery()
                .Where(t => t.PrimaryKey == primaryKey); // might be too much without tying to user/device too :/
            // A null secondary key means no secondary-key filter, so rows with any secondary key
            // match.
            if (secondaryKey != null)
                query = query.Where(t => t.SecondaryKey == secondaryKey);
            return await query.ToListAsync();
        }

        /// <summary>
        /// Async fetch an IEnumerable of TenantSetting objects with the given primaryKey
        /// </summary>
        /// <param name="primaryKey"></param>
        /// <returns></returns>
        public async Task<IEnumerable<TenantSetting>> GetSettingsAsync(string primaryKey, string secondaryKey)
        {
            var settingsTable = GetTable<TenantSetting>();
            var query = settingsTable
                .CreateQuery()
                .Where(t => t.PrimaryKey == primaryKey); // might be too much without tying to user/device too :/
            if (secondaryKey != null)
                query = query.Where(t => t.SecondaryKey == secondaryKey);
            return await query.ToListAsync();
        }
        /// <summary>
        /// Query the provided table for data with the provided formtrait / Form context
        /// </summary>
        /// <param name="formTrait"></param>
        /// <returns></returns>
        public async Task<bool> HasData(FormTrait formTrait)
        {
            // Get the table and check if count is > 1
            // Slightly more efficient way to check for any data available
            return await HasData(formTrait.Trait, formTrait.FormId);
        }

        /// <summary>
        /// Query the provided table for data with the provided formId (and optional FormTrait context)
        /// </summary>
        /// <param name="trait"></param>
        /// <param name="formId"></param>
        /// <returns></returns>
        public Task<bool> HasData(Trait trait, string formId = null)
        {
            return HasData(trait, formId, null);
        }

        /// <summary>
        /// Query the provided table for data with the provided traitId / FormTraitId / formId
        /// </summary>
        /// <param name="traitId"></param>
        /// <param name="formTraitId"></param>
        /// <param name="formId"></param>
        /// <returns></returns>
        public async Task<bool> HasData(Trait trait, string formId, string formTraitId)
        {
            // A null trait always reports no data.
            if (trait == null)
                return false;

            // Get the table and check if count is > 1
            // Slightly more efficient way to check for any data available
            //  - IMPORTANT - formTraitId is used in before/after scenarios, multiple results can exist.
            var table = trait.DataType.GetTableType();
            var args = new Dictionary<string, object> { ["@traitId"] = trait.Id, ["@formTraitId"] = formTraitId, ["@formId"] = formId };
            var result = await _sqlitestore.ExecuteQueryAsync(
                table.Name,
                $"select * from {table.Name} where {nameof(TraitData.TraitId)} = @traitId "
                + (formTraitId == null ? null : $"and FormTraitId = @formTraitId "  )
                + $"and {nameof(TraitData.FormDataId)} = (SELECT id from {typeof(FormData).Name} where FormId = @formId limit 1)",
                args
            );
            return result.Any();
        }

        /// <summary>
        /// Retrieve all forms that are root forms
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<Form>> GetRootForms()
        {
            return await GetTable<Form>()
                .CreateQuery()
                .Where(t => t.ParentId == null)
                .OrderBy(t => t.SortOrder)
                .ToListAsync();
        }

        /// <summary>
        /// Lookup from the primary key.
        ///
        /// Nullpoint exceptions are thrown where the underlying write to type mapper is not
        /// available (registered) - but at this point we are stuck using generic methdos in
        /// the AuthExtensions as if UserId, TenantId, or Installation Identifier *may* be present
        /// on any objects, which is not the case, making GetTable a currency fail. We need to migrate
        /// away from Reserved objects in that case.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public IMobileServiceSyncTable<T> GetTable<T>() where T : DataObject
        {
            return Client.GetSyncTable<T>();
        }

        /// <summary>
        /// Access a table by Type rather than ObjectType
        /// </summary>
        /// <param name="tableType"></param>
        /// <returns></returns>
        public IMobileServiceSyncTable GetTable(Type tableType)
        {
            // Resolves the public parameterless GetTable method by name and closes it over the
            // runtime type, so the type must fit the DataObject constraint.
            return (IMobileServiceSyncTable)GetType().GetRuntimeMethod("GetTable", new Type[0]).MakeGenericMethod(tableType).Invoke(this, null);
        }

        /// <summary>
        /// Searches the response data for all "searchable" data objects (i.e. data that belongs to a FormData object)
        /// and returns a list of search results.
        ///
        /// </summary>
        /// <param name="queryData"></param>
        /// <param name="token"></param>
        /// <returns>A list of FormDataSearchResult objects.</returns>
        public Task<ICollection<FormDataSearchResult>> SearchFormData(FormDataQuery queryData, CancellationToken? token = null)
        {
            return SearchFormData(queryData, token ?? CancellationToken.None);
        }

        /// <summary>
        /// Convenient version of SearchFormData allowing for less structured parameters rather than setup a full query
        /// data object manually. This should be the go to method.
        ///
        /// </summary>
        /// <param name="searchString"></param>
        /// <param name="sortOption"></param>
        /// <param name="descending"></param>
        /// <param name="limit"></param>
        /// <param name="token"></param>
        /// <param name="startDate">The query will use the local created/updated timestamp on FormData for date range queries.</param>
        /// <param name="endDate">The query will use the local created/updated timestamp on FormData for date range queries.</param>
        /// <param name="forms"></param>
        /// <returns></returns>
        public Task<ICollection<FormDataSearchResult>> SearchFormData(string searchString,
            SortOption sortOption = SortOption.Name, bool descending = false, int? limit = null,
            CancellationToken? token = null, DateTimeOffset? startDate = null, DateTimeOffset? endDate = null, params Form[] forms)
        {
            return SearchFormData(new FormDataQuery()
            {
                SearchString = searchString,
                SortOption = sortOption,
                Descending = descending,
                EndDate = endDate,
                Limit = limit,
                StartDate = startDate,
                FormFilters = forms
            }, token);
        }

        /// <param name="searchString"></param>
        /// <param name="sortOption"></param>
        /// <param name="descending"></param>
        /// <param name="limit"></param>
        /// <param name="token"></param>
        /// <param name="startDate">The query will use the local created/updated timestamp on FormData for date range queries.</param>
        /// <param name="endDate">The query will use the local created/updated timestamp on FormData for date range queries.</param>
        /// <param name="forms"></param>
        /// <returns></returns>
        public Task<ICollection<FormDataSearchResult>> SearchFormData(FormData formData, string searchString = null,
            SortOption sortOption = SortOption.Name, bool descending = false, int? limit = null,
            CancellationToken? token = null, DateTimeOffset? startDate = null, DateTimeOffset? endDate = null, params Form[] forms)
        {
            return SearchFormData(new FormDataQuery()
            {
                FormDataId = formData.Id,
                SearchString = searchString,
                SortOption = sortOption,
                Descending = descending,
                EndDate = endDate,
                Limit = limit,
                StartDate = startDate,
                FormFilters = forms
            }, token);
        }

        /// <summary>
        /// Here's where the SQLite "magic" happens. Right now we are constructing a sqlite query manually in
        /// a string here.
        /// </summary>
        /// <param name="queryData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<ICollection<FormDataSearchResult>> SearchFormData(FormDataQuery queryData, CancellationToken token)
        {
            // A query with no search text, no forms, no FormData, no users and no dates returns
            // nothing at all instead of every saved entry.
            if (string.IsNullOrEmpty(queryData.SearchString) &&
                !queryData.Forms.Any() &&
                queryData.FormDataId == null &&
                !queryData.Users.Any() &&
                !queryData.StartDate.HasValue &&
                !queryData.EndDate.HasValue)
            {
                return new FormDataSearchResult[0];
            }

            // build the query
            var query = await BuildSearchQuery(queryData);

            // limit the result set?
            if (queryData.Limit.HasValue)
                query += $"\nLIMIT {queryData.Limit}";

            // Open the database
            var database = this;

            // Query all form data objects that match our query
            var args = new Dictionary<string, object> { ["@formDataId"] = queryData.FormDataId, ["@searchString"] = queryData.SearchString };
            IEnumerable<FormData> searchQuery = (await database._sqlitestore.ExecuteQueryAsync(nameof(FormData), query, args)).Select(j => j.ToObject<FormData>());
#if MULTI_DATABASE
            // Filter the results
            var filterResults = queryData.Filters.Where(f => f.Trait.FilterFunc != null).ToList();
            if (filterResults.Any())
            {
                // Filters run in memory after the SQL query and stop at the first one that rejects
                // a row.
                searchQuery = searchQuery.Where(d =>
                {
                    var res = true;
                    foreach (var filter in filterResults)
                    {
                        res = res && filter.Trait.FilterFunc(queryData, filter, d);
                        if (!res) break;
                    }

                    return res;
                });
            }
#endif


            // Iterate through FormData objects to filter them and gather appropriate props for the result sets
            var results = searchQuery.Select(formData =>
            {
                // If the form data object is no longer available, skip it
                if (formData == null)
                    return null;

                // Grab the associated Form of the FormData
                token.ThrowIfCancellationRequested();

                // Check to see if the form is a child form, if so grab the actual root form to grab form data from
                var form = formData.Form ?? (formData.Form = LookupAsync<Form>(formData.FormId).Result);
                if (form == null)
                    return null;

                // For a child form the parent is fetched, and only used when it is found.
                if (form.ParentId != null)
                {
                    var parent = LookupAsync<Form>(form.ParentId).Result;
                    if (parent != null)
                        form = parent;
                }

#if MULTI_DATABASE
                // If a form store is found, get all form data that is summary viewable
                var summaryDictionary = new Dictionary<string, string>();
                // Only trait data whose trait has SummaryViewable above zero goes into the
                // summary; a null SummaryViewable counts as zero.
                foreach (var td in formData.TraitData.Where(vm => vm.Trait != null && (vm.Trait.SummaryViewable ?? 0) > 0))
                {
                    summaryDictionary[td.TraitId] = FormatterFactory.Create(formData, td)?.Format();
                }
#endif

                token.ThrowIfCancellationRequested();
                return FormDataSearchResult.Create(formData.Form, formData, this);
            }).Where(r => r != null);

            return results.ToArray();
        }

        /// <summary>
        /// Determines whether formData is a descendent of formId
        /// </summary>
        /// <param name="formData"></param>
        /// <param name="formId"></param>
        /// <returns></returns>
        public bool IsDescendent(FormData formData, string formId)
        {
            if (formData.FormId == null && formData.Form == null)
                return false;

            if (formData.Form == null)
            {
                var formTask = LookupAsync<Form>(formData.FormId);
                // Blocks on the lookup and stores the loaded form back on the FormData.
                formData.Form = formTask.Result;
            }

            return IsDescendent(formData.Form, formId);
        }

        /// <summary>
        /// Determines wither form is a descendent of formId 
        /// </summary>
        /// <param name="form"></param>
        /// <param name="formId"></param>
        /// <returns></returns>
        public bool IsDescendent(Form form, string formId)
        {
            if (form != null)
            {
                // A form counts as its own descendant.
                if(form.Id == formId)
                    return true;

                if (form.ParentId == formId)
                    return true;

                if (form.ParentId != null)
                {
                    var parentTask = LookupAsync<Form>(form.ParentId);
                    // Walks up the parents one at a time, blocking on each lookup; a cycle in
                    // parent ids would never end.
                    return IsDescendent(parentTask.Result, formId);
                }
            }

            return false;
        }

        /// <inheritdoc />
        public Task<IEnumerable<FormData>> FindMatchingFormData(string formDataHash)
        {
            return GetTable<FormData>().Where(f => f.Hash == formDataHash).ToEnumerableAsync();
        }

        public string TenantId => _authController.ActiveTenant?.Id;

        public string UserId => _authController.ActiveUser?.Id;

        public Task UpdateAsync<T>(T dataObject) where T : DataObject
        {
            // The cache is updated before the table write, so it holds the object even if the
            // write fails.
            _cache.Add(dataObject);
            return GetTable<T>().UpdateAsync(dataObject);
        }

        public Task InsertAsync<T>(T dataObject) where T : DataObject
        {
            _cache.Add(dataObject);
            return GetTable<T>().InsertAsync(dataObject);
        }

        #region Private Methods
        string BuildTraitDataQuery(FormData formData, Type table)
        {
            return $@"select * from {table.Name}
where {nameof(TraitData.FormDataId)} = '{EscapeSql(formData.Id)}'";
        }

        string BuildTraitDataQuery(Trait trait, FormData formData, Type table)
        {
            return $@"select * from {table.Name} " +
                   $@"where {nameof(TraitData.FormDataId)} = '{EscapeSql(formData.Id)}' and {nameof(TraitData.TraitId)} = '{EscapeSql(trait.Id)}' " +
                   $@"and ({nameof(TraitData.IsFirst)} is null or {nameof(TraitData.IsFirst)} = 1)";
        }

        /// <summary>
        /// Joins the summary values with a " - " separator.
        /// </summary>
        public static string ToSummary(Dictionary<string, string> summaryDictionary)
        {
            var summary = new StringBuilder();
            foreach (var value in summaryDictionary.Values)
            {
                if (summary.Length > 0)
                {
                    summary.Append(" - ");
                }
                summary.Append(value);
            }
            return summary.ToString();
        }

        /// <summary>
        /// Doubles single quotes so a value can be placed inside a quoted SQL literal.
        /// </summary>
        private static string EscapeSql(string value)
        {
            // A null value stays null, which inside an interpolated string becomes an empty
            // literal.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Internal method for building a search query
        /// </summary>
        /// <param name="queryData"></param>
        /// <returns></returns>
        private async Task<string> BuildSearchQuery(FormDataQuery queryData)
        {
            // Initial query data
            // All forms
            var traitFilterTables = queryData.Filters
                .Where(f => GetTable(f.TraitDataType.GetTableType()) != null)
                .ToDictionary(f => f, f => f.TraitDataType.GetTableType().Name);
            var query = await BuildFormDataSummaryQueryAsync(queryData, traitFilterTables);
            // Add appropriate where clause to the query
            var baseTable = typeof(FormData).Name;
            var whereStr = await BuildFormDataSearchWhereClause(queryData, traitFilterTables, false);
            query += whereStr;
            // If only one form id is specified, append it to the where clause or create where clause for it.
            if (queryData.Forms.Length == 1)
            {
                query += $@"
{(string.IsNullOrEmpty(whereStr) ? "where" : "and")} {baseTable}.FormId = '{EscapeSql(queryData.Forms.First().Id)}'";
            }
            // Sort the search for the appropriate columns
            {
                // Set the sort column based of the sort option
                var sortColumn = null as string;
                switch (queryData.SortOption)
                {
                    case SortOption.Name:
                        // Sorting by name sorts by the concatenated summary column produced by the
                        // summary query.
                        sortColumn = "SummaryFormItemsConcatenated";
                        break;
                    case SortOption.Created:
                        sortColumn = $"{baseTable}.LocalCreated";
                        break;
                    case SortOption.Updated:
                        sortColumn = $"{baseTable}.LocalUpdated";
                        break;
#if MULTI_DATABASE
                    case SortOption.LocationName:
                        sortColumn = "LocationName";
                        break;
                    case SortOption.CreatedBy:
                        sortColumn = $"{nameof(FormData)}.{nameof(FormData.TenantFormDataId)}";
                        break;
#endif

                }

                // Finally, append the order by if we have a valid sort column
                if (sortColumn != null)
                {
                    // COLLATE NOCASE makes the order ignore letter case; Descending is compared to
                    // true, so anything else sorts ascending.
                    query += $@"
ORDER BY {sortColumn} COLLATE NOCASE {(queryData.Descending == true ? "DESC" : "ASC")}";
                }
            }
            return query;


        }

        private async Task<string> BuildFormDataSummaryQueryAsync(FormDataQuery queryData, Dictionary<ITraitFilter, string> traitFilterTables)
        {
            var baseTable = nameof(FormData);
            var query = $@"select {baseTable}.*, {baseTable}.{nameof(FormData.Name)} as SummaryFormItemsConcatenated, {baseTable}.{nameof(FormData.Name)} as SummaryFormItemNamesConcatenated,
(select group_concat(s.{nameof(StringTraitData.Value)}, ' ') from {nameof(StringTraitData)} s inner join {nameof(FormTrait)} ft on ft.{nameof(FormTrait.TraitId)} = s.{nameof(TraitData.TraitId)} and ft.{nameof(FormTrait.FormId)} = {baseTable}.{nameof(FormData.FormId)}
 where s.{nameof(TraitData.FormDataId)} = {baseTable}.id and ft.{nameof(FormTrait.IsSummaryItem)} = 1) as SummaryFormItemValuesConcatenated
from {baseTable}";
            var filters = string.Empty;
            foreach (var pair in traitFilterTables)
            {
                var exists = $"exists (select 1 from {pair.Value} where {pair.Value}.{nameof(TraitData.FormDataId)} = {baseTable}.id{GetFilterWhereClause((TraitFilter)pair.Key, pair.Value, " and ")})";
                filters += filters.Length == 0 ? exists : (pair.Key.ChainLogic == LogicOperator.And ? " and " : " or ") + exists;
            }
            if (filters.Length > 0)
                query += $"\ninner join (select id as FilteredId from {baseTable} where {filters}) Filtered on Filtered.FilteredId = {baseTable}.id";
            return query;
        }

        private async Task<string> BuildFormDataSearchWhereClause(FormDataQuery queryData, Dictionary<ITraitFilter, string> traitFilterTables, bool includeStringTraitData)
        {
            var whereStr = "";
            var baseTable = nameof(FormData);

            // Add the global where clauses
            if (queryData.FormDataId != null)
            {
                whereStr += $"\nwhere exists (select 1 from {nameof(FormDataTraitData)} l where l.{nameof(TraitData.FormDataId)} = {baseTable}.id and l.{nameof(FormDataTraitData.ValueId)} == @formDataId)";
            }

            // If no forms are specified, just join with global forms. If only one form is specified, we will
            // use it in and clause. If multiple forms are specified, we will do a join
            if (queryData.Forms.Length > 1)
            {
                // With a FormData already in the clause the form terms are joined to it with "and".
                whereStr += (queryData.FormDataId == null ? "\nwhere" : "\nand") +
                        $" (({baseTable}.{nameof(FormData.FormId)} == '{EscapeSql(queryData.Forms.First().Id)}' or {baseTable}.FormId == '{EscapeSql(queryData.Forms.First().ParentId)}')";

                // Each form matches either its own id or its parent id; terms for different forms
                // are OR-ed in one group, so a row of any listed form matches.
                for (var i = 1; i < queryData.Forms.Length; i++)
                {
                    whereStr +=
                        $"\nor ({baseTable}.{nameof(FormData.FormId)} == '{EscapeSql(queryData.Forms[i].Id)}' or {baseTable}.FormId == '{EscapeSql(queryData.Forms[i].ParentId)}')";
                }
                whereStr += ")";
            }

            // If search string is not null, do insensitive LIKE command on summary columns
            var likeSearchStr = (queryData.SearchString == null) ? null : $"LIKE '%{EscapeSql(queryData.SearchString)}%' COLLATE NOCASE";
            if (likeSearchStr != null)
            {
                // A name search (jump to a letter) matches only names that start with the text.
                if (queryData.FormDataNameSearch)
                {
                    whereStr += (whereStr.Length == 0 ? "\nwhere" : "\nand") + "(SummaryFormItemNamesConcatenated LIKE @searchString || '%')";
                }
                else if (!includeStringTraitData)
                {
                    whereStr += (whereStr.Length == 0 ? "\nwhere" : "\nand") +
                                $"(SummaryFormItemValuesConcatenated {likeSearchStr} or SummaryFormItemNamesConcatenated {likeSearchStr})";
                }
#if MULTI_DATABASE
                else
                {
                    whereStr += (whereStr.Length == 0 ? "\nwhere" : "\nand") +
                                $"({nameof(FormData)}.{nameof(FormData.TenantFormDataId)} {likeSearchStr} or " +
                                $"(SummaryFormItemValuesConcatenated {likeSearchStr} or SummaryFormItemNamesConcatenated {likeSearchStr})" +
                                $" or (StringValuesConcatenated {likeSearchStr}) or (StringTraitNamesConcatenated {likeSearchStr}))";

                }
#endif
            }
            // If specific user id is set, filter with where clause.
            whereStr = AppendUserFilters(queryData.Users, whereStr);

            // Append start and end in the where clause if they are set
            if (queryData.StartDate.HasValue || queryData.EndDate.HasValue)
            {
                whereStr = AppendDateRangeWhereClause(queryData.SortOption, queryData.StartDate, queryData.EndDate, whereStr);
            }

            return whereStr;
        }

        private  string AppendUserFilters(User[] userFilters, string query)
        {
            if (userFilters.Length == 0)
                return query;
            // Whitespace-only input counts as empty here, so a clause holding only a newline still
            // gets "where".
            var filterStr = string.IsNullOrWhiteSpace(query) ? $"{Environment.NewLine}where" : $"{Environment.NewLine}and";
            if (userFilters.Length == 1)
            {
                return query + $"{filterStr} {nameof(FormData)}.{nameof(FormData.UserId)} == '{EscapeSql(userFilters[0].Id)}' ";
            }

            // Several users are OR-ed inside one parenthesised group so the group ANDs as a single
            // term with the rest of the clause; e.g. two users give "(... == 'a' or ... == 'b')".
            query += $"{filterStr} (";
            for (int i = 0; i < userFilters.Length; i++)
            {
                query += $"{nameof(FormData)}.{nameof(FormData.UserId)} == '{EscapeSql(userFilters[i].Id)}'";

                // The separator goes after every entry except the last, so the group never ends in
                // a dangling "or".
                if (i < userFilters.Length - 1) query += $" or ";
            }

            return query + ")";
        }

        private static string AppendDateRangeWhereClause(SortOption  sortOption, DateTimeOffset? startDate, DateTimeOffset? endDate, string query)
        {
            // The date range follows the sort option: only Created compares LocalCreated, every
            // other option compares LocalUpdated.
            var dateColumn = sortOption == SortOption.Created ? "LocalCreated" : "LocalUpdated";
            if (startDate.HasValue)
            {
                // The keyword is chosen by looking for the text "where" anywhere in the clause so
                // far, so any earlier clause containing that word, even inside a quoted search
                // value, turns this into "and".
                var op = string.IsNullOrEmpty(query) || !query.Contains("where") ? "where" : "and";
                // Dates are compared as Unix seconds, so the timestamp columns are expected to
                // hold seconds, not milliseconds or ticks.
                query += $"\n{op} {nameof(FormData)}.{dateColumn} >= {startDate.Value.ToUnixTimeSeconds()} ";
            }

            if (endDate.HasValue)
            {
                var op = string.IsNullOrEmpty(query) || !query.Contains("where") ? "where" : "and";
                // An end date at 00:xx or 01:xx is widened to 23:59:59 of that same day, so a date
                // picked as midnight takes in the whole day; e.g. 2:00 on that day is kept as is
                // and later entries are excluded.
                if (endDate.Value.Hour <= 1) endDate = new DateTimeOffset(endDate.Value.Year, endDate.Value.Month,
                    endDate.Value.Day, 23,59,59, endDate.Value.Offset);
                query +=
                    $"\n{op} {nameof(FormData)}.{dateColumn} <= {endDate.Value.ToUnixTimeSeconds()} ";
            }

            return query;
        }
        #endregion
    }
}
