/*
 * Reads and writes typed settings in MetaData collections under short reserved keys. Every getter
 * goes through GetData, which returns the type's default when the metadata or key is missing and
 * otherwise converts the stored value with a Json.NET round trip. Every setter goes through
 * AddOrUpdate, which overwrites and returns the same instance for chaining. Most FormTrait getters
 * check the link's own metadata first and then the linked trait's, so a form can override a
 * trait's setting. Trait sort orders are stored one key per trait under a shared prefix.
 */
using LorroMex.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Secretariat.Core.Model
{
    public static class ReservedMetaData
    {
        /// <summary>
        /// Metadata keys; if a key string is renamed, values already stored under the old key are
        /// no longer found by these getters.
        /// </summary>
        public const string IconKey = "i";
        public const string CollectedBy = "cb";
        public const string LocalizationKey = "loc";
        public const string Formatter = "f";
        public const string Validator = "v";
        public const string Units = "u";
        public const string Default = "df";
        public const string SelectableValues = "sv";
        public const string FormId = "fid";
        public const string FormMetaId = "ft_meta";
        public const string NumericTraitMeta = "ntm";
        public const string DecimalTraitMeta = "dec";
        public const string DateTraitMeta = "dtm";
        public const string FormDataSummary = "fds";
        public const string FormDataSummaryDictionary = "sum";
        public const string DateInSummary = "date";
        public const string TraitSortOrderPrefix = "t_";
        public const string TraitDatasource = "ds"; // TraitDatasource
        public const string InputScope = "is"; // InputScope
        public const string NameOverride = "name";
        public const string Frozen = "frz";
		public const string CustomNumericKeys = "cnk"; // CustomNumericKey[]
        public const string ComputedFromFunctionId = "func";

        /// <summary>
        /// Serializing and then deserializing converts whatever object sits under the key into T;
        /// for example, a JArray becomes a string[] and a boxed long becomes an int?. Missing
        /// metadata or a missing key yields default(T): null for reference and nullable types,
        /// false for bool.
        /// </summary>
        public static T GetData<T>(this MetaData meta, string key)
        {
            if (meta == null)
                return default(T);

            if (!meta.ContainsKey(key))
                return default(T);

            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(Newtonsoft.Json.JsonConvert.SerializeObject(meta[key]));
        }

        /// <summary>
        /// Unlike GetData, this needs a non-null meta. It returns the same instance so calls can be
        /// chained.
        /// </summary>
        public static MetaData AddOrUpdate<T>(this MetaData meta, string key, T value)
        {
            if (meta.ContainsKey(key))
                meta[key] = value;
            else
                meta.Add(key, value);

            return meta;
        }


        public static MetaData AddNameOverride(this MetaData meta, string name)
            => meta.AddOrUpdate(NameOverride, name);

        /// <summary>
        /// Creates the metadata collection when absent, then returns the same link for chaining.
        /// </summary>
        public static FormTrait AddNameOverride(this FormTrait formTrait, string name)
        {
            if (formTrait.MetaData == null)
                formTrait.MetaData = new MetaData();

            formTrait.MetaData.AddNameOverride(name);
            return formTrait;
        }

        public static string GetNameOverride(this MetaData meta)
            => meta.GetData<string>(NameOverride);

        public static string GetNameOverride(this FormTrait formTrait)
            => formTrait.MetaData.GetNameOverride();

        /// <summary>
        /// The link's own frozen flag wins, then the trait's; the result is null when neither sets
        /// it.
        /// </summary>
        public static bool? GetDisplayFrozen(this FormTrait formTrait)
            => formTrait.MetaData.GetData<bool?>(Frozen) ?? formTrait.Trait?.MetaData.GetData<bool?>(Frozen);

        public static MetaData AddDisplayFrozen(this MetaData meta, bool frozen = true)
            => meta.AddOrUpdate(Frozen, frozen);

        public static MetaData AddCustomNumericKeys(this MetaData meta, params CustomNumericKey[] keys)
				=> meta.AddCustomNumericKeys(true, keys);

        /// <summary>
        /// With overwrite, the stored array is replaced by keys. Without it, the given keys come
        /// first, followed by existing keys not already among them, compared by CustomNumericKey
        /// equality: existing [A, B] plus new [B, C] stores [B, C, A].
        /// </summary>
        public static MetaData AddCustomNumericKeys(this MetaData meta, bool overwrite, params CustomNumericKey[] keys)
        {
            if (overwrite)
                return meta.AddOrUpdate(CustomNumericKeys, keys);

            var existing = meta.GetCustomNumericKeys() ?? new CustomNumericKey[0];
            var newKeys = new List<CustomNumericKey>(keys);
            foreach (var existingKey in existing)
            {
                if (!newKeys.Contains(existingKey))
                    newKeys.Add (existingKey);
            }
            return meta.AddOrUpdate(CustomNumericKeys, newKeys.ToArray());
        }

        public static CustomNumericKey[] GetCustomNumericKeys(this Trait trait)
        {
            return trait.MetaData.GetCustomNumericKeys();
        }

        public static CustomNumericKey[] GetCustomNumericKeys(this MetaData meta)
				=> meta.GetData<CustomNumericKey[]>(CustomNumericKeys);
			
				public static MetaData AddFormId(this MetaData meta, string formId)
            => meta.AddOrUpdate(FormId, formId);

        public static MetaData AddFormTraitMetadata(this MetaData meta, FormDataTraitMetaData data)
            => meta.AddOrUpdate(FormMetaId, data);

        internal static string GetFormDataTraitFormId(this MetaData meta)
            => meta.GetData<string>(FormId);

        /// <summary>
        /// Looks for a plain form id key first, then the FormId inside the stored
        /// FormDataTraitMetaData.
        /// </summary>
        internal static string GetFormDataTraitFormId(this Trait formDataTrait) =>
            formDataTrait.MetaData.GetFormDataTraitFormId() ??
            formDataTrait.MetaData.GetData<FormDataTraitMetaData>(FormMetaId)?.FormId;

        /// <summary>
        /// Lookup order: the link's own form id key, then the trait's form id key and its
        /// FormDataTraitMetaData, then GetFormTraitMetaData on the link. The first non-null value
        /// wins.
        /// </summary>
        public static string GetFormDataTraitFormId(this FormTrait formDataTrait) =>
            formDataTrait.MetaData.GetFormDataTraitFormId()
            ?? formDataTrait.Trait?.GetFormDataTraitFormId() ??
            formDataTrait.GetFormTraitMetaData()?.FormId;

        /// <summary>
        /// Link metadata first, trait metadata second.
        /// </summary>
        public static FormDataTraitMetaData GetFormTraitMetaData(this FormTrait formTrait)
            => formTrait.MetaData.GetData<FormDataTraitMetaData>(FormMetaId) ?? formTrait.Trait?.MetaData.GetData<FormDataTraitMetaData>(FormMetaId);

        public static FormDataTraitMetaData GetFormTraitMetaData(this Trait trait)
            => trait.MetaData.GetData<FormDataTraitMetaData>(FormMetaId);

        public static FormDataTraitMetaData GetFormTraitMetaData(this MetaData meta)
            => meta.GetData<FormDataTraitMetaData>(FormMetaId);


        public static MetaData AddIcon(this MetaData meta, AppIcon icon)
            => meta.AddOrUpdate(IconKey, icon);

        public static AppIcon? GetIcon(this MetaData meta)
            => meta.GetData<AppIcon?>(IconKey);

        static string[] GetSelectableValues(this MetaData meta)
            => meta.GetData<string[]>(SelectableValues);

        /// <summary>
        /// A null trait, missing metadata or a missing key gives null.
        /// </summary>
        public static string[] GetSelectableValues(this Trait trait)
            => trait?.MetaData.GetSelectableValues();

        /// <summary>
        /// Creates the metadata collection if needed and overwrites any earlier list.
        /// </summary>
        public static Trait SetSelectableValues(this Trait trait, string[] selectableValues)
        {
            if (trait.MetaData == null)
                trait.MetaData = new MetaData();

            trait.MetaData.AddSelectableValues(selectableValues);
            return trait;
        }

        public static MetaData AddSelectableValues(this MetaData meta, params string[] selectableValues)
            => meta.AddOrUpdate(SelectableValues, selectableValues);

        public static DateTraitMetaData GetDateMetaData(this MetaData meta)
            => meta.GetData<DateTraitMetaData>(DateTraitMeta);

        public static DateTraitMetaData GetDateMetaData(this Trait trait) =>
            trait?.MetaData.GetDateMetaData();


        public static MetaData AddDateMetaData(this MetaData meta, DateTraitMetaData data)
            => meta.AddOrUpdate(DateTraitMeta, data);

        static NumericTraitMetaData GetNumericMetaData(this MetaData meta)
            => meta.GetData<NumericTraitMetaData>(NumericTraitMeta);

        public static NumericTraitMetaData GetNumericMetaData(this Trait trait)
            => trait?.MetaData.GetNumericMetaData();

        /// <summary>
        /// A numeric setting on the link replaces the trait's whole setting; the two objects are
        /// not merged. The decimal and selectable-value getters below follow the same rule.
        /// </summary>
        public static NumericTraitMetaData GetNumericMetaData(this FormTrait trait)
            => trait.MetaData.GetNumericMetaData() ?? trait.Trait?.GetNumericMetaData();


        static DecimalTraitMetaData GetDecimalMetaData(this MetaData meta)
            => meta.GetData<DecimalTraitMetaData>(DecimalTraitMeta);

        public static DecimalTraitMetaData GetDecimalMetaData(this Trait trait)
            => trait?.MetaData.GetDecimalMetaData();

        public static DecimalTraitMetaData GetDecimalMetaData(this FormTrait trait)
                    => trait.MetaData.GetDecimalMetaData() ?? trait.Trait?.GetDecimalMetaData();

        public static string[] GetSelectableValues(this FormTrait trait)
            => trait.MetaData.GetSelectableValues() ?? trait.Trait?.MetaData.GetSelectableValues();

        public static MetaData AddNumericMetaData(this MetaData meta, NumericTraitMetaData data)
           => meta.AddOrUpdate(NumericTraitMeta, data);

        public static MetaData AddDecimalMetaData(this MetaData meta, DecimalTraitMetaData data)
            => meta.AddOrUpdate(DecimalTraitMeta, data);

        public static MetaData AddFormDataSummaryDictionary(this MetaData meta, Dictionary<string, string> summary)
           => meta.AddOrUpdate(FormDataSummaryDictionary, summary);

        /// <summary>
        /// Reads back the dictionary stored by AddFormDataSummaryDictionary; the JSON round trip
        /// returns a new Dictionary instance.
        /// </summary>
        public static Dictionary<string, string> GetFormDataSummaryDictionary(this MetaData meta)
            => meta.GetData<Dictionary<string, string>>(FormDataSummaryDictionary);

        public static MetaData IncludeDateInSummary(this MetaData meta)
            => meta.AddOrUpdate(DateInSummary, true);

        /// <summary>
        /// A missing key or missing metadata gives false, since GetData returns default(bool).
        /// </summary>
        public static bool IsDateInSummary(this MetaData meta)
                    => meta.GetData<bool>(DateInSummary);

        /// <summary>
        /// Form-level variant; a form without metadata returns false.
        /// </summary>
        public static bool IsDateInSummary(this Form form)
            => form.MetaData.GetData<bool>(DateInSummary);

        /// <summary>
        /// Each trait's order has its own key, made of the prefix plus the trait id: trait "42" is
        /// stored under "t_42". CompareTo in ReservedFormTrait reads these from a form's metadata.
        /// </summary>
        public static int? GetSortOrder(this MetaData meta, string traitId)
            => meta.GetData<int?>($"{TraitSortOrderPrefix}{traitId}");

        /// <summary>
        /// Writes the key that GetSortOrder reads; a later call for the same trait replaces the
        /// earlier order.
        /// </summary>
        public static MetaData AddTraitSortOrder(this MetaData meta, string traitId, int sortOrder)
            => meta.AddOrUpdate($"{TraitSortOrderPrefix}{traitId}", sortOrder);

        public static MetaData AddDataSource(this MetaData meta, TraitDatasource datasource)
            => meta.AddOrUpdate(ReservedMetaData.TraitDatasource, datasource);

        /// <summary>
        /// Returns null when the metadata or the key is missing.
        /// </summary>
        public static TraitDatasource? GetTraitDataSource(this MetaData meta)
        {
            return meta.GetData<TraitDatasource?>(ReservedMetaData.TraitDatasource);
        }

        public static TraitDatasource? GetTraitDataSource(this Trait trait)
        {
            return trait?.MetaData.GetTraitDataSource();
        }


        public static MetaData AddInputScope(this MetaData meta, InputScope inputScope)
            => meta.AddOrUpdate(ReservedMetaData.InputScope, inputScope);

        /// <summary>
        /// Returns null when the trait, its metadata or the key is missing.
        /// </summary>
        public static InputScope? GetInputScope(this Trait trait)
        {
            return trait?.MetaData.GetData<InputScope?>(ReservedMetaData.InputScope);
        }

        public static MetaData AddComputedFromFunctionId(this MetaData meta, int id)
            => meta.AddOrUpdate(ComputedFromFunctionId, id);

        public static int? GetComputedFromFunctionId(this Trait trait)
        {
            return trait?.MetaData.GetData<int?>(ComputedFromFunctionId);
        }
    }
}
