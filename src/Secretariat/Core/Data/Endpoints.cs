/*
 * Relative API paths for attachment and image blob storage.
 */
namespace Secretariat.Core.Data
{
    public static class Endpoints
    {
        public static string AttachmentStorage => "api/AttachmentStorage";

        public static string ImageStorage => "api/ImageStorage";
    }
}
