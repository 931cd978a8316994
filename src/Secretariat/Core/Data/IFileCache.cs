/*
 * Per-instance cache of files keyed by string id, which can be read as bytes or as a path. Push
 * takes no id, so it acts on the whole cache.
 */
using System.IO;
using System.Threading.Tasks;

namespace Secretariat.Core.Data
{
    /// <summary>
    /// Scope: instance
    /// </summary>
    public interface IFileCache
    {
        CacheBehavior Behavior { get; }

        Task AddFile(string id, Stream stream);

        Task DeleteFile(string id);

        Task<byte[]> GetFile(string id);

        Task<string> GetFileAsPath(string id);

        Task<bool> HasCache(string id);

        Task Push();
    }
}
