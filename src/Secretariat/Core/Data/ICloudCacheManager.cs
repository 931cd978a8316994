/*
 * Application-wide registry of named file caches that are registered asynchronously against a blob
 * storage client and later fetched by name.
 */
using Secretariat.Core.Auth;
using System.Threading.Tasks;

namespace Secretariat.Core.Data
{
    /// <summary>
    /// Scope: application
    /// </summary>
    public interface ICloudCacheManager
    {
        IAuthenticationController AuthenticationController { get; }

        IFileCache GetCache(string cacheName);

        Task Push();

        /// <summary>
        /// When omitted, behavior defaults to Standard and extension defaults to null.
        /// </summary>
        Task<IFileCache> RegisterCache(string cacheName, IBlobStorageClient storageClient, CacheBehavior behavior = CacheBehavior.Standard, string extension = null);
    }
}
