/*
 * Value subtypes for Blob data: Default or Attachment.
 */
namespace Secretariat.Core.Model
{
    public enum BlobValueTypes
    {
        Default,
        Attachment
    }
}
