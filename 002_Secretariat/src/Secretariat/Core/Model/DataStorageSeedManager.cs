using System.Threading.Tasks;

namespace Secretariat.Core.Model
{
    public class DataStorageSeedManager
    {
        public static void SaveSeedData(AppDataObjects seedData, IDataStorage storage)
        {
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
            }).Wait();
        }

        private static async Task Save<T>(T item, IDataStorage storage) where T : DataObject
        {
            if (await storage.LookupAsync<T>(item.Id) == null)
                await storage.Insert(item);
            else
                await storage.Update(item);
        }
    }
}
