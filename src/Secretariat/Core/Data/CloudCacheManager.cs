/*
 * Keeps a registry of named file caches that share one SQLite database, opened lazily under the
 * all-users application data folder. Registration opens or reuses that connection and builds each
 * cache around it and its blob storage client. Lookups and pushes then work on the registered set
 * under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorroMex;
using Secretariat.Core.Auth;
using SQLite;

namespace Secretariat.Core.Data
{
    public class CloudCacheManager : ICloudCacheManager
    {
        private readonly Dictionary<string, IFileCache> _caches = new Dictionary<string, IFileCache>();
        private readonly object _lock = new object();
        private readonly Model.ILocations _locations;
        private readonly LorroMex.Logging.ILogger _logger;
        /// <summary>
        /// Stores the connection task rather than the connection, so callers that arrive during
        /// setup await the same setup.
        /// </summary>
        private Task<SQLiteAsyncConnection> _connection;

        public CloudCacheManager(IAuthenticationController authenticationController, Model.ILocations locations, LorroMex.Logging.ILogger logger)
        {
            AuthenticationController = authenticationController;
            _locations = locations;
            _logger = logger;
        }

        /// <summary>
        /// A root of D:\Data gives D:\Data\Cache, and the database is D:\Data\Cache\Cache.db.
        /// </summary>
        private string CacheDirectory => System.IO.Path.Combine(_locations.AllUsersAppDataRoot, "Cache");

        private const string DatabaseFilename = "Cache.db";

        private string DatabasePath => System.IO.Path.Combine(CacheDirectory, DatabaseFilename);

        public IAuthenticationController AuthenticationController { get; }

        /// <summary>
        /// A missing name becomes an InvalidOperationException that wraps the KeyNotFoundException.
        /// </summary>
        public IFileCache GetCache(string cacheName)
        {
            try
            {
                lock (_lock)
                {
                    return _caches[cacheName];
                }
            }
            catch (KeyNotFoundException ex)
            {
                throw new InvalidOperationException($"Cache \"{cacheName}\" does not exist.", ex);
            }
        }

        public async Task Push()
        {
            // The pushes below run outside the registry lock.
            IFileCache[] caches = _caches.Values.LockShallowCopy(_lock);
            _logger.Info($"Pushing {caches.Length} caches.");
            // Pushes run concurrently. A failure surfaces after all of them finish, and the
            // success message is then not logged.
            await Task.WhenAll(caches.Select(c => c.Push()));
            _logger.Info("Push completed successfully.");
        }

        public async Task<IFileCache> RegisterCache(string cacheName, IBlobStorageClient storageClient, CacheBehavior behavior = CacheBehavior.Standard, string extension = null)
        {
            // The check and the insert use two lock sections because the connection await between
            // them cannot sit inside a lock.
            lock (_lock)
            {
                if (_caches.ContainsKey(cacheName))
                {
                    throw new InvalidOperationException($"Cache \"{cacheName}\" is already registered.");
                }
            }

            SQLiteAsyncConnection connection = await GetConnection();
            FileCache cache = new FileCache(cacheName, behavior, extension, connection, storageClient, AuthenticationController, _locations, _logger);

            lock (_lock)
            {
                _caches[cacheName] = cache;
            }

            return cache;
        }

        /// <summary>
        /// Later calls reuse the stored task, so the registered caches share one connection.
        /// </summary>
        private Task<SQLiteAsyncConnection> GetConnection() => _connection ?? (_connection = InitializeConnection());

        private async Task<SQLiteAsyncConnection> InitializeConnection()
        {
            // SQLite needs the folder to exist before it can create the database file.
            if (!System.IO.Directory.Exists(CacheDirectory))
            {
                System.IO.Directory.CreateDirectory(CacheDirectory);
            }

            // The true argument stores DateTime values as ticks.
            SQLiteAsyncConnection connection = new SQLiteAsyncConnection(DatabasePath, true);
            // Creates the entry table when it is missing.
            await connection.CreateTableAsync<FileCache.CacheEntry>();

            return connection;
        }
    }
}
