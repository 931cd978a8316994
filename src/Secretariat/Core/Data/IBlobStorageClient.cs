/*
 * Per-instance blob store keyed by string id: upload from a stream, download as a stream, or
 * delete.
 */
using System.IO;
using System.Threading.Tasks;

namespace Secretariat.Core.Data
{
    /// <summary>
    /// Scope: instance
    /// </summary>
    public interface IBlobStorageClient
    {
        Task DeleteBlob(string id);
        Task<Stream> DownloadBlob(string id);
        Task<string> UploadBlob(string id, Stream stream);
    }
}
