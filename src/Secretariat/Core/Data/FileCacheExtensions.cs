/*
 * Adds a byte array to a cache by wrapping it in a MemoryStream.
 */
using System.IO;
using System.Threading.Tasks;

namespace Secretariat.Core.Data
{
    public static class FileCacheExtensions
    {
        public static Task AddFile(this IFileCache cache, string id, byte[] bytes) => cache.AddFile(id, new MemoryStream(bytes));
    }
}
