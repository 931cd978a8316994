using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorroMex.Logging;
using Mvvm.Core.Notification;
using Newtonsoft.Json;
using SQLite;
using Secretariat.Core.Model;

namespace Secretariat.Core.Data
{
    /// <summary>
    /// Constants denoting reserved cache names.
    /// </summary>
    public static class ReservedCaches
    {
        #region Public Constants

        /// <summary>
        /// The name for the attachments cache.
        /// </summary>
        public const string Attachments = nameof(Attachments);

        /// <summary>
        /// The name for the Ultrasound images cache.
        /// </summary>
        public const string UltrasoundImages = nameof(UltrasoundImages);

        #endregion

        #region Public Static Methods

        /// <summary>
        /// Registers the reserved file caches.
        /// </summary>
        /// <param name="cacheManager">The cache manager to use to register the caches.</param>
        /// <param name="locations">The location repository to retrieve location information for.</param>
        /// <param name="logger">The logger to use for logging.</param>
        /// <returns>A <see cref="Task"/> object representing the asynchronous operation.</returns>
        public static async Task RegisterReservedCaches(ICloudCacheManager cacheManager, ILocations locations, ILogger logger)
        {
            (string Name, string Endpoint, CacheBehavior Behavior, string DefaultFileExtension)[] reservedCaches
                = new (string Name, string Endpoint, CacheBehavior Behavior, string DefaultFileExtension)[]
                  {
                      (Attachments, Endpoints.AttachmentStorage, CacheBehavior.KeepUnsynchronizedOnly, null),
                      (UltrasoundImages, Endpoints.ImageStorage, CacheBehavior.Standard, "png")
                  };

            // Each cache gets its own blob client bound to its own storage endpoint.
            for (int i = 0; i < reservedCaches.Length; ++i)
            {
                var (name, endpoint, behavior, defaultFileExtension) = reservedCaches[i];

                logger.DebugFormatted(
                    "Registering reserved cache \"{0}\" at endpoint \"{1}\" with behavior \"{2}\".",
                    name,
                    endpoint,
                    behavior);

                await cacheManager.RegisterCache(
                    name,
                    new BlobStorageClient(cacheManager.AuthenticationController, locations, endpoint),
                    behavior,
                    defaultFileExtension);
            }

            // The old cache folder and the new reserved cache share the name UltrasoundImages
            // under the all-users data root, so migration runs only while that folder still
            // exists; it is deleted once migration succeeds, which keeps this from repeating on
            // later starts.
            if (Directory.Exists(Path.Combine(locations.AllUsersAppDataRoot, UltrasoundImages)))
            {
                // The cast assumes the registered UltrasoundImages cache is a FileCache, since
                // AddFileInternal is only reachable through that type; any other implementation
                // throws here, outside the migration's catch.
                await Migrate10ImageCache(locations, (FileCache)cacheManager.GetCache(UltrasoundImages), logger);
            }
        }

        /// <summary>
        /// Migrates the cache for the version 1.0 client's ultrasound image cache to the current client image
        /// cache.
        /// </summary>
        /// <param name="locations">The locations object to use to find locations.</param>
        /// <param name="newCache">They new <see cref="IFileCache"/> to migrate file information to.</param>
        /// <param name="logger">The logger object to use for logging.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public static async Task Migrate10ImageCache(ILocations locations, FileCache newCache, ILogger logger)
        {
            try
            {
                string cacheRoot = Path.Combine(locations.AllUsersAppDataRoot, UltrasoundImages);
                SQLiteAsyncConnection cacheConnection
                    = new SQLiteAsyncConnection(Path.Combine(cacheRoot, "Cache.db"), true);

                // Creating the table when it is absent lets an old folder without a CacheEntry
                // table yield an empty list instead of failing the query.
                await cacheConnection.CreateTableAsync<LegacyCacheEntry>();

                List<LegacyCacheEntry> files = await cacheConnection.Table<LegacyCacheEntry>().ToListAsync();

                foreach (LegacyCacheEntry entry in files)
                {
                    // Legacy keys take the form "folder:name", and the image file sits at
                    // folder/name.png under the cache root. A key with no colon makes keyTokens[1]
                    // throw, and that aborts the whole migration.
                    string[] keyTokens = entry.Key.Split(':');

                    await newCache.AddFileInternal(
                        keyTokens[1],
                        File.OpenRead(Path.Combine(cacheRoot, keyTokens[0], keyTokens[1] + ".png")),
                        keyTokens[0],
                        entry.Synchronized);
                }

                // The SQLite connection is closed before the directory is deleted, because the
                // open Cache.db file would otherwise block the recursive delete.
                cacheConnection.GetConnection().Close();

                Directory.Delete(cacheRoot, true);
            }
            catch (Exception ex)
            {
                // Any failure leaves the old folder in place, so migration is attempted again on
                // the next registration, and entries already added may be added again.
                logger.Error("An error occurred while migration 1.0 image cache.", ex);
                ToastNotification.SendError("An error occurred while migrating the image cache.", "Update Error");
            }
        }

        #endregion

        #region Private Classes

        [Table("CacheEntry")]
        private class LegacyCacheEntry
        {
            #region Public Properties

            [PrimaryKey]
            public string Key { get; set; }

            public bool Synchronized { get; set; }

            public string TenantId { get; set; }

            #endregion
        }

        #endregion
    }
}
