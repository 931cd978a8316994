/*
 * Read-only lookups over the local SQLite-backed mobile service store for forms, their traits and
 * trait data, and reserved objects. Every method awaits EnsureInit before querying, so callers
 * need no separate setup step. Queries go either through typed tables from GetTable or through raw
 * SQL on _sqlitestore, whose JObject rows are converted to the requested type. GetChildForms also
 * records descendant ids in _childFormIdCache as a side effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using Secretariat.Core.Expressions;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json.Linq;
using LorroMex.Core.Configurations;
using LorroMex.Core.Extensions;
using LorroMex.Core.Utility;
using GalaSoft.MvvmLight.Ioc;
using Secretariat.Core.ViewModel;

namespace Secretariat.Core.Model
{
    public partial class DataStorage : IDataStorage, ISettingStore
    {
        public async Task<IEnumerable<FormTrait>> GetTraitsForFormId(string formId)
        {
            await EnsureInit();
            return await GetTable<FormTrait>().CreateQuery().Where(f => f.FormId == formId).ToEnumerableAsync();
        }

        public async Task<ICollection<Form>> GetChildForms(Form form, bool recurse = true)
        {
            await EnsureInit();
            // Only direct children are fetched here; deeper levels come from the recursive calls
            // below.
            var formChildren = await GetTable<Form>().CreateQuery().Where(f => f.ParentId == form.Id).ToListAsync();
            if (recurse)
            {
                // ToArray snapshots the direct children because the list grows during the loop.
                // For A with child B and grandchild C, the result for A is [B, C].
                foreach (var childForm in formChildren.ToArray())
                    formChildren.AddRange(await GetChildForms(childForm));
            }

            // The cache is written only when children exist, so an earlier entry for a form that
            // now has none is left as it was.
            if (formChildren.Count > 0)
            {
                if (!_childFormIdCache.ContainsKey(form.Id))
                    _childFormIdCache.Add(form.Id, formChildren.Select(f => f.Id).ToList());
                else _childFormIdCache[form.Id] = formChildren.Select(f => f.Id).ToList();
            }

            return formChildren;
        }

        public async Task<ICollection<TraitData>> GetTraitDatasForForm(FormData formData)
        {
            await EnsureInit();
            List<TraitData> traitDataList = new List<TraitData>();
            // Trait data is spread over several typed tables, so each is queried and its rows are
            // converted to that table's type.
            foreach (var table in DataStorageExtensions.GetTraitDataTableTypes())
                traitDataList.AddRange((await _sqlitestore.ExecuteQueryAsync(table.Name, BuildTraitDataQuery(formData, table)))
                             .Select(s => (TraitData)s.ToObject(table)));

            return traitDataList;
        }

        public async Task<TraitData> GetTraitDatasForForm(Trait trait, FormData formData)
        {
            await EnsureInit();
            List<TraitData> traitDataList = new List<TraitData>();
            // Only the table matching the trait's data type is queried; the first match is
            // returned, or null if there is none.
            var table = ReservedTraitData.GetTableType(trait.DataType);
            traitDataList.AddRange((await _sqlitestore.ExecuteQueryAsync(table.Name, BuildTraitDataQuery(trait, formData, table)))
                         .Select(s => (TraitData)s.ToObject(table)));
            return traitDataList.FirstOrDefault();
        }
        public async Task<T> GetReserved<T>(string reservedName)
            where T : DataObject
        {
            await EnsureInit();
            var result = (await GetTable<T>().CreateQuery().Where(t => t.ReservedName == reservedName).ToEnumerableAsync())?.FirstOrDefault();
            // When nothing matches and the name lacks "sys__", the lookup is retried with that
            // prefix; a null name skips the retry and yields null.
            return result == null && reservedName?.Contains("sys__") == false ? await LookupReservedAsync<T>("sys__" + reservedName) :  result;
        }

        public async Task<object> LookupObject(Type type, string id)
        {
            await EnsureInit();
            // The pattern always matches, so a null lookup result gives null rather than a
            // conversion.
            return (await GetTable(type).LookupAsync(id)) is var result ? (result?.ToObject(type)) : null;
        }
        private async Task<IEnumerable<Trait>> GetRequiredTraitsInForm(string formId)
        {
            await EnsureInit();
            // The join keeps only traits whose RecordedFormTrait row for this form has Required =
            // 1; formId is passed as a parameter, not spliced into the SQL.
            IList<JObject> results = await _sqlitestore.ExecuteQueryAsync(nameof(Trait), @"select * from Trait as T0 join(select id, Required from RecordedFormTrait
 where formId = @formId and Required = 1) As T1 ON T0.Id = T1.Id", new Dictionary<string, object> { ["@formId"] = formId });
            return results?.Select(r => r.ToObject<Trait>());

        }
    }
}
