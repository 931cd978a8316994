/*
 * Writes seed data into storage and blocks until it is done. Each Form, Trait and FormTrait is
 * inserted when no stored record has its Id and updated otherwise; items of other types are
 * skipped. The whole AppDataObjects is then serialized into a single setting.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Secretariat.Core.Model
{
    public class DataStorageSeedManager
    {
        public static void SaveSeedData(AppDataObjects seedData, IDataStorage storage)
        {
            // Wait blocks the calling thread until every save has finished; a failure surfaces
            // from Wait wrapped in an AggregateException.
            Task.Run(async () =>
            {
                foreach (var item in seedData.AllSeedData)
                {
                    switch (item)
                    {
                        case Form form:
                            await Save(form, storage);
                            break;
                        case Trait trait:
                            await Save(trait, storage);
                            break;
                        case FormTrait formTrait:
                            await Save(formTrait, storage);
                            break;
                    }
                }
                // The object itself is kept as one tenant setting, updated in place, as its own
                // serialized text; DataStorage loads it into AppDataObjects.Current when it initialises.
                var setting = (await storage.GetSettingsAsync<JRaw>(nameof(AppDataObjects))).FirstOrDefault();
                if (setting == null)
                    await storage.SaveSettingAsync(nameof(AppDataObjects), null, new JRaw(seedData.Serialize()));
                else
                {
                    setting.Value = new JRaw(seedData.Serialize());
                    await storage.SaveSettingAsync(setting);
                }
            }).Wait();
        }

        /// <summary>
        /// Upsert by Id: a LookupAsync miss means insert, a hit means update.
        /// </summary>
        private static async Task Save<T>(T item, IDataStorage storage) where T : DataObject
        {
            if (await storage.LookupAsync<T>(item.Id) == null)
                await storage.Insert(item);
            else
                await storage.Update(item);
        }
    }
}
