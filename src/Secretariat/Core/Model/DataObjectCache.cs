using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LorroMex.Caching;

namespace Secretariat.Core.Model {
	/// <summary>
	/// Cache for data object instances.
	/// </summary>
	public class DataObjectCache {
		/// <summary>
		/// Data storage model.
		/// </summary>
		private readonly DataStorage _storage;

		/// <summary>
		/// Dictionary of caches for each concrete data type.
		/// </summary>
		private readonly Dictionary<Type, LruCache<string, WeakReference<DataObject>>> _dataCaches = new Dictionary<Type, LruCache<string, WeakReference<DataObject>>>();

		/// <summary>
		/// Constructs a new data object cache.
		/// </summary>
		/// <param name="storage">Data storage.</param>
		public DataObjectCache(DataStorage storage) {
			_storage = storage;
		}

		/// <summary>
		/// Loads a data object, using a cache.
		/// </summary>
		/// <param name="id">Identifier of object to load.</param>
		/// <typeparam name="T">Data type.</typeparam>
		public async Task<T> Get<T>(string id) where T : DataObject {
			// The cast succeeds because records for typeof(T) are stored and loaded under that
			// type.
			return (T)await Get(id, typeof(T));
		}

		/// <summary>
		/// Unboxed data object loader.
		/// </summary>
		/// <param name="id">Identifier of object to load.</param>
		/// <param name="type">Data type.</param>
		private async Task<DataObject> Get(string id, Type type) {
			LruCache<string, WeakReference<DataObject>> cache = GetCache(type);

			// The lock is released before the storage await, because a lock cannot be held across
			// an await; two callers missing the same id may both load it, and the later store
			// wins.
			lock (cache) {
				// Look in the cache
				if (cache.TryGetValue(id, out WeakReference<DataObject> storedReference)) {
					// Entries hold records weakly, so a record no longer referenced elsewhere can
					// be collected while its key stays in the cache; that case falls through to a
					// storage load.
					if (storedReference.TryGetTarget(out DataObject dataObject)) {
						if (dataObject != null) {
							return dataObject;
						}
					}
				}
			}

			// Lookup data value using storage, non-blocking.
			DataObject cachedDataObject = await Lookup(id, type);

			// Save to cache
			lock (cache) {
				// Override replaces any existing entry, including a reference whose target was
				// collected or one added while the lookup was pending.
				cache.Override(id, new WeakReference<DataObject>(cachedDataObject));
			}

			return cachedDataObject;
		}

		/// <summary>
		/// Gets a data cache for the specified type.
		/// </summary>
		/// <param name="type">Data type.</param>
		private LruCache<string, WeakReference<DataObject>> GetCache(Type type) {
			LruCache<string, WeakReference<DataObject>> cache;

			lock (_dataCaches) {
				if (!_dataCaches.ContainsKey(type)) {
					// Each type gets its own cache bounded at 500 entries; the loader returns null
					// because misses are handled by Get.
					_dataCaches.Add(type, new LruCache<string, WeakReference<DataObject>>(objectId => {
						return null;
					}, 500));
				}
				cache = _dataCaches[type];
			}

			return cache;
		}

		/// <summary>
		/// Adds a data object to the cache.
		/// </summary>
		/// <param name="dataObject">Data object to add.</param>
		public void Add(DataObject dataObject) {
			// The cache is chosen by the runtime type, so Get must be called with that exact type
			// to find an added record.
			LruCache<string, WeakReference<DataObject>> cache = GetCache(dataObject.GetType());

			lock (cache) {
				cache.Override(dataObject.Id, new WeakReference<DataObject>(dataObject));
			}
		}

		/// <summary>
		/// Removes all values for a specific type from the cache.
		/// </summary>
		/// <param name="type">Data type to invalidate.</param>
		public void Invalidate(Type type) {
			LruCache<string, WeakReference<DataObject>> cache = GetCache(type);

			lock (cache) {
				cache.InvalidateAll();
			}
		}

		/// <summary>
		/// Removes a value from the cache.
		/// </summary>
		/// <param name="id">Identifier to remove.</param>
		/// <param name="type">Data type to invalidate.</param>
		public void Invalidate(string id, Type type) {
			LruCache<string, WeakReference<DataObject>> cache = GetCache(type);

			lock (cache) {
				cache.Invalidate(id);
			}
		}

		/// <summary>
		/// Invalidates the entire cache.
		/// </summary>
		public void InvalidateAll() {
			// Each per-type cache is cleared under its own lock, taken while the dictionary lock
			// is held.
			lock (_dataCaches) {
				foreach (KeyValuePair<Type, LruCache<string, WeakReference<DataObject>>> pair in _dataCaches) {
					lock (pair.Value) {
						pair.Value.InvalidateAll();
					}
				}
			}
		}

		/// <summary>
		/// Looks up a resource from storage and returns it.
		/// </summary>
		/// <param name="id">Identifier of object being retrieved.</param>
		/// <param name="type">Data type.</param>
		private async Task<DataObject> Lookup(string id, Type type) {
			return (DataObject)await _storage.LookupAsync(id, type);
		}
	}
}
