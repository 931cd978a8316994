/*
 * Registers a cache from an endpoint by building its blob storage client from the given
 * authentication controller and locations.
 */
using System.Threading.Tasks;
using Secretariat.Core.Auth;

namespace Secretariat.Core.Data
{
    public static class CloudCacheManagerExtensions
    {
        public static async Task<IFileCache> RegisterCache(this ICloudCacheManager manager, string cacheName, string endpoint, IAuthenticationController authenticationController, Model.ILocations locations) => 
            await manager.RegisterCache(cacheName, new BlobStorageClient(authenticationController, locations, endpoint));
    }
}
