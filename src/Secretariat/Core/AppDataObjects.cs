/*
 * Holds an application's seed data (forms, traits and the form-trait links between them) plus app
 * settings, and keeps one shared instance in the static Current. Assigning Current through its
 * setter, or calling UpdateCurrent with initIds, runs UpdateIds. UpdateIds indexes every seed
 * object by the Id it arrived with and fills in missing FormTrait references. It then has
 * ReinitReserved re-initialise each object for the logged-in user's tenant and rewrite foreign
 * keys through that index. Serialize and Deserialize convert the seed set to and from JSON, and
 * Export builds a new instance from a storage.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Secretariat.Core.Model;
using Secretariat.Core.ViewModel;

namespace Secretariat.Core
{

    public class AppDataObjects
    {
        public int Version { get; set; }
        public string AppName { get; set; }
        public List<Form> SeedForms { get; set; }
        public List<Trait> SeedTraits { get; set; }
        public List<FormTrait> SeedFormTraits { get; set; }

        private List<string> _excludedReportForms;

        /// <summary>
        /// Never returns null: the getter creates an empty list on first read, including after null
        /// was assigned.
        /// </summary>
        public List<string> ExcludedReportForms
        {
            get { return _excludedReportForms ?? (_excludedReportForms = new List<string>()); }
            set { _excludedReportForms = value; }
        }

        private static AppDataObjects _current;

        public static AppDataObjects Current
        {
            get { return _current; }
            // Stores the value first, then remaps its ids in place; assigning null just clears the
            // instance.
            internal set
            {
                _current = value;
                if (value != null)
                    UpdateIds(value);
            }
        }

        /// <summary>
        /// Builds a new list on each read, in the order forms, traits, form traits, skipping any
        /// null list; UpdateIds relies on this order.
        /// </summary>
        [JsonIgnore]
        public ICollection<DataObject> AllSeedData
        {
            get
            {
                var allSeedData = new List<DataObject>();
                if (SeedForms != null)
                    allSeedData.AddRange(SeedForms);
                if (SeedTraits != null)
                    allSeedData.AddRange(SeedTraits);
                if (SeedFormTraits != null)
                    allSeedData.AddRange(SeedFormTraits);
                return allSeedData;
            }
        }

        [JsonIgnore]
        internal bool IsGlobal { get; set; }

        public IList<string> StartScreenWorkflow { get; set; }

        /// <summary>
        /// Two passes: the first records each object under its incoming Id and links form traits,
        /// the second re-initialises each object, so idMap[oldId].Id afterwards gives that object's
        /// id as re-initialisation left it.
        /// </summary>
        private static void UpdateIds(AppDataObjects value)
        {
            // Objects with a null Id are not indexed; two objects sharing an Id make Add throw
            // ArgumentException.
            var idMap = new Dictionary<string, DataObject>();
            foreach (var item in value.AllSeedData)
            {
                if (item.Id != null)
                    idMap.Add(item.Id, item);
                switch (item)
                {
                    case FormTrait formTrait:
                    {
                        // Only null references are filled, matched on the raw TraitId and FormId,
                        // so the second pass can take ids from the linked objects.
                        if (formTrait.Trait == null)
                            formTrait.Trait = value.SeedTraits.FirstOrDefault(t => t.Id == formTrait.TraitId);
                        if (formTrait.Form == null)
                            formTrait.Form = value.SeedForms.FirstOrDefault(f => f.Id == formTrait.FormId);
                        break;
                    }
                }
            }

            // Forms and traits precede form traits here, so a form trait's linked trait and form
            // already carry their re-initialised ids when it is handled.
            foreach (var item in value.AllSeedData)
            {
                ReinitReserved(item, idMap);
            }

            // Map any Ids that were in the StartScreenWorkflow list
            if (value.StartScreenWorkflow != null)
            {
                // Each entry must be a key of idMap or the indexer throws KeyNotFoundException;
                // the list is replaced by a new array of current ids.
                var startScreenList = value.StartScreenWorkflow.ToArray();
                for (var i = 0; i < startScreenList.Length; i++)
                {
                    startScreenList[i] = idMap[startScreenList[i]].Id;
                }
                value.StartScreenWorkflow = startScreenList;
            }
        }

        /// <summary>
        /// Re-initialises one seed object for the logged-in user's tenant and rewrites its
        /// references through idMap, whose keys are the ids the seed data arrived with.
        /// </summary>
        public static void ReinitReserved(DataObject item, Dictionary<string, DataObject> idMap)
        {
            if(item is ITenantObject itemTenant && itemTenant.TenantId == User.Current?.TenantId && itemTenant.TenantId!= null) // Check for null is needed for Cylefen32 version
                return; // If this item already belongs to the logged in user, don't remap the id's.

            var idRemap = new List<DataObject>();
            ReservedDatabase.InitReserved(item, idRemap, item.ReservedName);
            // Ownership moves to the current user's tenant; with no logged-in user the tenant id
            // becomes null.
            if (item is ITenantObject tenant)
            {
                tenant.TenantId = User.Current?.TenantId;
            }
            if(item is TenantObject tenobj)
                tenobj.User = User.Current;
            if (item is Form form)
            {
                // A linked Parent wins and its id is copied into ParentId; otherwise a ParentId
                // found in the map only sets Parent, a null ParentId means a top-level form, and
                // an unknown one throws.
                if (form.Parent != null)
                    form.ParentId = form.Parent?.Id ?? idMap[form.ParentId].Id;
                else if (form.ParentId != null && idMap.ContainsKey(form.ParentId))
                {
                    form.Parent = idMap[form.ParentId] as Form;
                }
                else if (form.ParentId != null)
                    throw new System.InvalidOperationException(
                        $"Failed to re-map parent id {form.ParentId} for form {form.Name}:{form.Id}");
            }
            else if (item is Trait traitItem)
            {
                // Remap any MetaData values that contain a formId
                UpdateMetaDataForeignKeys(traitItem.MetaData, idMap);

            }
            else if (item is FormTrait fmTrait)
            {
                // The linked object's id wins, then a lookup by the stored id; with neither, the
                // method throws, and the form side below follows the same order.
                if (fmTrait.Trait?.Id != null)
                    fmTrait.TraitId = fmTrait.Trait.Id;
                else if (idMap.ContainsKey(fmTrait.TraitId))
                    fmTrait.Trait = idMap[fmTrait.TraitId] as Trait;
                else
                    throw new System.InvalidOperationException(
                        "FormTrait must have an associated trait with ID. Fetch the Trait before re-init");
                if (fmTrait.Form?.Id != null)
                    fmTrait.FormId = fmTrait.Form.Id;
                else if (idMap.ContainsKey(fmTrait.FormId))
                    fmTrait.Form = idMap[fmTrait.FormId] as Form;
                else
                    throw new System.InvalidOperationException(
                        "FormTrait must have an associated form with ID. Fetch the Form before re-init");
                // Remap any MetaData values that contain a formId
                UpdateMetaDataForeignKeys(fmTrait.MetaData, idMap);
            }
        }

        /// <summary>
        /// Metadata can hold a form id in two places, the form-trait metadata and the form-data
        /// trait entry; each one found is passed through UpdateFormId and written back.
        /// </summary>
        private static void UpdateMetaDataForeignKeys(MetaData metaData, Dictionary<string, DataObject> idMap)
        {
            var formTraitMetaData = ReservedMetaData.GetFormTraitMetaData(metaData);
            if (formTraitMetaData?.FormId != null)
            {
                formTraitMetaData.FormId = UpdateFormId(formTraitMetaData.FormId, idMap);
                ReservedMetaData.AddFormTraitMetadata(metaData, formTraitMetaData);
            }

            var formId = ReservedMetaData.GetFormDataTraitFormId(metaData);
            if (formId == null)
                return;
            var updatedFormId = UpdateFormId(formId, idMap);
            ReservedMetaData.AddFormId(metaData, updatedFormId);
        }

        /// <summary>
        /// Returns the current id of a form known to the map. An unknown id must contain the
        /// separator or this throws; the result keeps the text up to and including the first
        /// separator, then appends the separator and the user's tenant id, empty when no user is
        /// logged in.
        /// </summary>
        private static string UpdateFormId(string formId, IReadOnlyDictionary<string, DataObject> idMap)
        {
            if (idMap.ContainsKey(formId) && idMap[formId] is Form f)
            {
                return f.Id;
            }
            var splitter = ReservedDatabase.UseV1Compatibility ? "_" : "~";
            if(!formId.Contains(splitter))
                throw new System.InvalidOperationException($"Form id {formId} does not follow expected convention");
            var idx = formId.IndexOf(splitter, System.StringComparison.Ordinal);
            if (idx < 0)
                throw new System.InvalidOperationException(
                    $"Form id {formId} does not follow expected tenant postfix ID convention");
            var updatedFormId = formId.Substring(0, idx + 1) + splitter + User.Current?.TenantId;
            return updatedFormId;
        }

        /// <summary>
        /// Unlike the Current setter, ids are only remapped when initIds is true, so already
        /// remapped data can be installed unchanged.
        /// </summary>
        internal static AppDataObjects UpdateCurrent(AppDataObjects appDataObjects, bool initIds = false)
        {
            _current = appDataObjects;
            if (initIds)
                UpdateIds(appDataObjects);
            return _current;
        }

        /// <summary>
        /// Local timestamps and user and tenant ownership are left out of the JSON and null values
        /// are omitted; ReinitReserved assigns the tenant again once the data becomes Current.
        /// </summary>
        public string Serialize(Formatting format = Formatting.None)
        {
            var ignoreNoTemplates =
                new PropertyRenameAndIgnoreSerializerContractResolver();
            ignoreNoTemplates.IgnoreProperty(typeof(DataObject), "LocalCreated", "LocalUpdated");
            ignoreNoTemplates.IgnoreProperty(typeof(TenantObject), "UserId", "TenantId");
            var serializationSettings = GetSerializerSettings(ignoreNoTemplates);

            return JsonConvert.SerializeObject(this, format, serializationSettings);
        }

        public void Save(IDataStorage storage)
        {
            DataStorageSeedManager.SaveSeedData(this, storage);
        }

        /// <summary>
        /// Deserialize passes no resolver, so it reads with the default contract but the same null
        /// handling and metadata converter.
        /// </summary>
        private static JsonSerializerSettings GetSerializerSettings(IContractResolver ignoreNonTemplateResolver = null)
        {

            return new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Converters = new List<JsonConverter>() { new MetaDataSerializer() },
                ContractResolver = ignoreNonTemplateResolver
            };
        }

        /// <summary>
        /// Blank or whitespace input yields null. The result is not made current, and its ids are
        /// not remapped until it is assigned to Current.
        /// </summary>
        public static AppDataObjects Deserialize(string serialized)
        {
            if (string.IsNullOrWhiteSpace(serialized))
                return null;
            var deserialized = JsonConvert.DeserializeObject<AppDataObjects>(
                serialized, GetSerializerSettings());
            return deserialized;
        }

        /// <summary>
        /// Reads every form, trait and form trait from storage; the other settings come from the
        /// current instance, the two lists by reference, and are null when there is none.
        /// </summary>
        public static async Task<AppDataObjects> Export(IDataStorage storage)
        {
            var seedForms = await storage.FetchAll<Form>();
            var seedTraits = await storage.FetchAll<Trait>();
            var seedFormTraits = await storage.FetchAll<FormTrait>();

            // With no current instance, -1 plus 1 gives version 0; a current version of 3 gives 4.
            var seedData = new AppDataObjects()
            {
                Version = (AppDataObjects.Current?.Version ?? -1) + 1,
                AppName = AppDataObjects.Current?.AppName,
                SeedForms = seedForms.ToList(),
                SeedTraits = seedTraits.ToList(),
                SeedFormTraits = seedFormTraits.ToList(),
                StartScreenWorkflow = AppDataObjects.Current?.StartScreenWorkflow,
                ExcludedReportForms = AppDataObjects.Current?.ExcludedReportForms
            };
            return seedData;
        }
    }
}
