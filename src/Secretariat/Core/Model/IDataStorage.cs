/*
 * Persistence contract for DataObject-derived models that is also a setting store. It covers
 * generic insert, update, delete and lookup by id or by reserved name, queries over forms, traits
 * and form data, free-text and query-object search, tenant settings, and synchronization. Sync
 * state is exposed through PendingSyncOperations, SyncInProgress and LastSync. UserId and TenantId
 * give the current scope, and EnsureInit returns a bool asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LorroMex.Logging;
using LorroMex.Core.Configurations;
using Secretariat.Shared.Model;

namespace Secretariat.Core.Model
{
    /// <summary>
    /// Persists classes derived from <see cref="DataObject"/>
    /// </summary>
    public interface IDataStorage : ISettingStore
    {
        /// <summary>
        /// The Obsolete attribute raises a warning at every use of this property.
        /// </summary>
        [Obsolete("Find a better way to get access to app services...i.e dependency injection")]
        System.IApplication App { get; }

        Task<IEnumerable<Form>> GetRootForms();

        /// <summary>
        /// Query-object overload; the token is nullable, so callers may leave out cancellation.
        /// </summary>
        Task<ICollection<FormDataSearchResult>> SearchFormData(FormDataQuery queryData, CancellationToken? token = null);

        /// <summary>
        /// Free-text overload; by default it sorts by name in ascending order with no limit and no
        /// date bounds, and the params forms may be zero or more.
        /// </summary>
        Task<ICollection<FormDataSearchResult>> SearchFormData(
            string searchString, 
            SortOption sortOption = SortOption.Name,
            bool descending = false,
            int? limit = null,
            CancellationToken? token = null,
            DateTimeOffset? startDate = null,
            DateTimeOffset? endDate = null,
            params Form[] forms);

        /// <summary>
        /// Adds a leading FormData argument, which makes searchString optional with a null default.
        /// </summary>
        Task<ICollection<FormDataSearchResult>> SearchFormData(
            FormData formData,
            string searchString = null,
            SortOption sortOption = SortOption.Name,
            bool descending = false,
            int? limit = null, 
            CancellationToken? token = null,
            DateTimeOffset? startDate = null,
            DateTimeOffset? endDate = null, 
            params Form[] forms);

        Task<IEnumerable<Trait>> GetFormDataTraits();

        Task<IEnumerable<FormTrait>> GetFormTraits(Trait trait);

        Task<IList<Form>> GetRelatedForms(Form form);

        /// <summary>
        /// A setting is addressed by a primary key and a secondary key; the plural method below
        /// returns every setting under one primary key.
        /// </summary>
        Task<TenantSetting<T>> GetSettingAsync<T>(string primaryKey, string secondaryKey);

        Task<IEnumerable<TenantSetting<T>>> GetSettingsAsync<T>(string primaryKey);

        Task<long> GetLocalCount<T>() where T : DataObject;

        /// <summary>
        /// Gets the logger.
        /// </summary>
        /// <value>The logger.</value>
        ILogger Logger { get; }


        Task<IEnumerable<FormTrait>> GetFormTraits(Form form);

        Task<IEnumerable<FormTrait>> GetFormTraits(string formId);

        /// <summary>
        /// The write methods are generic and constrained to DataObject, so any model subtype can be
        /// passed without a cast.
        /// </summary>
        Task Insert<T>(T dataobject) where T : DataObject;

        Task Update<T>(T dataobject) where T : DataObject;

        Task Delete<T>(T dataobject) where T : DataObject;

        /// <summary>
        /// Looks up a specific object by its unique id
        /// </summary>
        /// <returns>The async.</returns>
        /// <param name="id">Identifier.</param>
        /// <typeparam name="T">The 1st type parameter.</typeparam>
        Task<T> LookupAsync<T>(string id) where T : DataObject;

        /// <summary>
        /// Matches on ReservedName instead of Id.
        /// </summary>
        Task<T> LookupReservedAsync<T>(string reservedName) where T : DataObject;

        Task<IEnumerable<Trait>> GetTraits(Form form);

        Task<IEnumerable<Trait>> GetTraits(string formId);

        /// <summary>
        /// recurse defaults to false.
        /// </summary>
        Task<ICollection<Form>> GetChildForms(Form form, bool recurse = false);

        Task<ICollection<TraitData>> GetTraitData(FormData formData);

        Task<TraitData> GetTraitData(Trait trait, FormData formData);

        Task<List<FormData>> GetFormData(Form form);

        Task<List<Form>> GetForms();

        Task<IEnumerable<T>> FetchAll<T>() where T : DataObject;

        Task<bool> HasData(FormTrait formTrait);

        /// <summary>
        /// formId is optional and defaults to null.
        /// </summary>
        Task<bool> HasData(Trait trait, string formId = null);

        /// <summary>
        /// Synchronous, unlike the Task-returning queries around it.
        /// </summary>
        bool IsDescendent(FormData formData, string formId);

        bool IsDescendent(Form form, string formId);

        Task<IEnumerable<FormData>> FindMatchingFormData(string formDataHash);

        string UserId { get; }

        string TenantId { get; }

        Task SynchronizeAsync();
        /// <summary>
        /// PullTable works on one type at a time, while SynchronizeAsync takes no type argument.
        /// </summary>
        Task PullTable<T>() where T : DataObject;

        /// <summary>
        /// Returns the number of outstanding operations required to be sent to
        /// remote data storage
        /// </summary>
        /// <value>The pending sync operations.</value>
        long PendingSyncOperations { get; }

        bool SyncInProgress { get; }

        TimeSpan LastSync { get; }

        Task<bool> EnsureInit();

        Task<IEnumerable<T>> FetchAllAsync<T>() where T : DataObject;

        Task SaveSettingAsync<T>(string primaryKey, string secondaryKey, T value);
        /// <summary>
        /// This non-generic overload takes a TenantSetting that the caller has already built.
        /// </summary>
        Task SaveSettingAsync(TenantSetting setting);
    }
}
