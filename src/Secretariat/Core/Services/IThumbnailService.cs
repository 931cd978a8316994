using System;
using System.IO;
using System.Threading.Tasks;

namespace Secretariat.Core.Services
{
    public interface IThumbnailService
    {
        /// <summary>
        /// Call this first with the file extension; CreateThumbnail is meant for types that return
        /// true.
        /// </summary>
        bool CanCreateThumbnail(string extension);

        /// <summary>
        /// Creates a thumbnail from the specified path and stores it to the specified stream. The source
        /// image will be resized to fill the target size.
        /// </summary>
        /// <returns>The thumbnail.</returns>
        /// <param name="inputStream">Input stream.</param>
        /// <param name="outputStream">Output stream.</param>
        /// <param name="width">Width.</param>
        /// <param name="height">Height.</param>
        Task CreateThumbnail(Stream inputStream, Stream outputStream, Int32 width, Int32 height);
    }
}
