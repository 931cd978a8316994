/*
 * Keeps per-tenant copies of blob-storage files on local disk under a per-cache folder in the
 * all-users app data root, and tracks each copy with a SQLite CacheEntry row keyed "tenant/id".
 * Reads check for both the row and the file, and otherwise download the blob; the downloaded copy
 * is stored as already synchronized unless Behavior is KeepUnsynchronizedOnly. Locally added files
 * are recorded as unsynchronized, and DeleteFile only flags a row. Push later does the remote
 * work: it uploads pending files, then removes flagged rows, their files and any blobs that were
 * uploaded. The tenant comes from the authentication controller, or "Local" when there is no
 * active tenant.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Secretariat.Core.Auth;
using Secretariat.Core.Model;
using LorroMex;
using LorroMex.Logging;
using SQLite;

namespace Secretariat.Core.Data
{
    public class FileCache : IFileCache
    {
        private readonly IAuthenticationController _authenticationController;
        private readonly SQLiteAsyncConnection _connection;
        private readonly string _cacheDirectory;
        private readonly string _extension;
        private readonly ILogger _logger;
        private readonly string _name;
        private readonly IBlobStorageClient _storage;

        public CacheBehavior Behavior { get; }

        public FileCache(string name, CacheBehavior behavior, string extension, SQLiteAsyncConnection connection, IBlobStorageClient storage, IAuthenticationController authenticationController, ILocations locations, ILogger logger)
        {
            Behavior = behavior;
            _cacheDirectory = Path.Combine(locations.AllUsersAppDataRoot, "Cache", name);
            _name = name;
            // Normalizes the extension to start with a dot, so "pdf" and ".pdf" both become
            // ".pdf"; a null result falls back to an empty string.
            _extension = ObjectExtensions.NullableFlatMap1<string, string>(extension, e => e.StartsWith(".") ? e : $".{e}") ?? string.Empty;
            _connection = connection;
            _storage = storage;
            _authenticationController = authenticationController;
            _logger = logger;
        }

        public Task AddFile(string id, Stream stream)
        {
            return AddFileInternal(id, stream, TenantId);
        }

        /// <summary>
        /// The synchronized flag records whether blob storage already holds this file. Downloads
        /// pass true so Push will not upload them again. Because a fresh CacheEntry replaces any
        /// existing row, re-adding a file also clears an earlier DeletePending flag.
        /// </summary>
        internal async Task AddFileInternal(string id, Stream stream, string tenantId, bool synchronized = false)
        {
            var localPath = GetLocalPath(tenantId, id);
            var directory = Path.GetDirectoryName(localPath);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            await WriteFileAsync(localPath, stream);
            // The stream is disposed here, so callers hand over ownership and must not reuse it.
            stream.Dispose();
            await DbActionAsync(async c => await c.InsertOrReplaceAsync(new CacheEntry
            {
                Key = GetCacheKey(tenantId, id),
                CacheName = _name,
                Synchronized = synchronized,
                TenantId = tenantId
            }));
        }

        /// <summary>
        /// Only flags the row. The local file and the remote blob stay until Push runs, and an id
        /// with no row is silently ignored.
        /// </summary>
        public async Task DeleteFile(string id)
        {
            var cacheKey = GetCacheKey(TenantId, id);
            var cacheEntry = await _connection.Table<CacheEntry>().Where(e => e.Key == cacheKey).FirstOrDefaultAsync();
            if (cacheEntry != null)
            {
                _logger.Info($"Marking cache entry {_name}/{TenantId}/{id} as deleted.");
                cacheEntry.DeletePending = true;
                await _connection.UpdateAsync(cacheEntry);
            }
        }

        public async Task<byte[]> GetFile(string id)
        {
            var cacheResult = await CheckCache(TenantId, id);
            if (cacheResult)
            {
                return await ReadFileAsync(GetLocalPath(TenantId, id));
            }
            return await PullFileAsync(id);
        }

        public async Task<string> GetFileAsPath(string id)
        {
            var localPath = GetLocalPath(TenantId, id);
            var cached = await CheckCache(TenantId, id);
            // Both conditions are checked because CheckCache can run against a different tenant
            // than the path, and the file may have vanished after the row was written.
            if (!cached || !File.Exists(localPath))
            {
                await PullFileAsync(id);
            }
            return localPath;
        }

        public Task<bool> HasCache(string id)
        {
            return CheckCache(TenantId, id);
        }

        private async Task<byte[]> PullFileAsync(string id)
        {
            var stream = await _storage.DownloadBlob(id);
            var bytes = new byte[stream.Length];
            await stream.ReadAsync(bytes, 0, bytes.Length);
            // KeepUnsynchronizedOnly caches only files that still await upload, so downloaded
            // bytes are returned without being written to disk.
            if (Behavior != CacheBehavior.KeepUnsynchronizedOnly)
                await AddFileInternal(id, new MemoryStream(bytes), TenantId, true);
            return bytes;
        }

        public async Task Push()
        {
            // Push needs an authenticated session and an active tenant; otherwise nothing is
            // uploaded or deleted and the rows stay as they are.
            if (!_authenticationController.IsAuthenticated)
            {
                _logger.Warn("Aborting file push because client is not authenticated.");
                return;
            }
            var tenantId = _authenticationController.ActiveTenant.Id;
            // Rows flagged for deletion are left out here, so a file deleted before it was ever
            // uploaded never reaches storage.
            var results = await _connection.Table<CacheEntry>().Where(e => e.Synchronized == false && e.TenantId == tenantId && e.CacheName == _name && e.DeletePending == false).ToListAsync();
            foreach (var localCacheEntry in results)
            {
                // Keys have the form "tenant/id" (see GetCacheKey): the first part picks the
                // folder and the second is the blob name.
                var keyParts = localCacheEntry.Key.Split('/');
                var localPath = GetLocalPath(keyParts[0], keyParts[1]);
                using (var stream = File.OpenRead(localPath))
                {
                    _logger.Debug($"Uploading {localPath} ({localCacheEntry.Key})");
                    await _storage.UploadBlob(keyParts[1], stream);
                }
                if (Behavior == CacheBehavior.KeepUnsynchronizedOnly)
                {
                    // If removing the file or the row fails, the row is rewritten as synchronized,
                    // so the next Push does not upload the same file again.
                    var exception = default(Exception);
                    try
                    {
                        File.Delete(localPath);
                        await _connection.DeleteAsync(localCacheEntry);
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                    if (exception != null)
                    {
                        _logger.Error($"Failed to remove cache entry \"{localCacheEntry.Key}\".", exception);
                        await _connection.InsertOrReplaceAsync(new CacheEntry
                        {
                            Key = localCacheEntry.Key,
                            CacheName = _name,
                            Synchronized = true,
                            TenantId = tenantId
                        });
                    }
                }
                else
                {
                    // Rewrites the row with Synchronized set, which keeps it out of the next
                    // upload query.
                    await _connection.InsertOrReplaceAsync(new CacheEntry
                    {
                        Key = localCacheEntry.Key,
                        CacheName = _name,
                        Synchronized = true,
                        TenantId = tenantId
                    });
                }
            }
            results = await _connection.Table<CacheEntry>().Where(e => e.DeletePending == true && e.TenantId == tenantId && e.CacheName == _name).ToListAsync();
            foreach (var entry in results)
            {
                var keyParts = entry.Key.Split('/');
                var localPath = GetLocalPath(keyParts[0], keyParts[1]);
                _logger.Info($"Deleting cached file {_name}/{TenantId}/{keyParts[1]}.");
                // The row is removed before the file. A failed file delete is only logged, so it
                // is not retried.
                await _connection.DeleteAsync(entry);
                try
                {
                    File.Delete(localPath);
                }
                catch (Exception ex)
                {
                    _logger.Error($"An exception occurred while deleting cached file {_name}/{TenantId}/{keyParts[1]}.", ex);
                }
                // Only synchronized entries have a blob to remove; unsynchronized ones were never
                // uploaded.
                if (entry.Synchronized)
                {
                    await _storage.DeleteBlob(keyParts[1]);
                }
            }
        }

        private string GetLocalPath(string tenantId, string id)
        {
            // For example, tenant "t1", id "abc" and extension ".pdf" give <cache dir>/t1/abc.pdf.
            return Path.Combine(_cacheDirectory, tenantId, $"{id}{_extension}");
        }

        private async Task<bool> CheckCache(string tenantId, string id)
        {
            var entryExists = await DbActionAsync(async c =>
            {
                var cacheKey = GetCacheKey(tenantId, id);
                // The match uses the current TenantId property rather than the tenantId argument,
                // together with this cache's name. A row alone is not enough: the file must also
                // exist on disk.
                return await c.FindAsync<CacheEntry>(e => e.Key == cacheKey && e.TenantId == this.TenantId && e.CacheName == _name) != null;
            });
            if (!entryExists) return false;
            return File.Exists(GetLocalPath(tenantId, id));
        }

        private async Task<T> DbActionAsync<T>(Func<SQLiteAsyncConnection, Task<T>> action)
        {
            return await action(_connection);
        }

        private static string GetCacheKey(string tenantId, string id)
        {
            return $"{tenantId}/{id}";
        }

        /// <summary>
        /// Falls back to "Local" when there is no active tenant, so offline files get their own
        /// folder and key prefix.
        /// </summary>
        private string TenantId => _authenticationController.ActiveTenant?.Id ?? "Local";

        public class CacheEntry
        {
            /// <summary>
            /// Key alone is the primary key, which is what lets InsertOrReplaceAsync overwrite the
            /// row for a tenant/id pair.
            /// </summary>
            [PrimaryKey]
            public string Key { get; set; }

            public string CacheName { get; set; }
            public bool Synchronized { get; set; }
            public string TenantId { get; set; }
            public bool DeletePending { get; set; }
        }

        private static async Task<byte[]> ReadFileAsync(string path)
        {
            // Opened with FileShare.None, so a concurrent write to the same path fails instead of
            // interleaving.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.Asynchronous))
            {
                var contents = new byte[stream.Length];
                await stream.ReadAsync(contents, 0, contents.Length);
                return contents;
            }
        }

        private static async Task WriteFileAsync(string path, Stream stream)
        {
            // FileMode.Create truncates an existing file, so adding an id that is already cached
            // overwrites its contents.
            using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
            {
                await stream.CopyToAsync(fileStream);
            }
        }
    }
}
