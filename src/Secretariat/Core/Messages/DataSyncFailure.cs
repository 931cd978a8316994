/*
 * Empty message type; only its type carries meaning.
 */
namespace Secretariat.Core.Messages
{
    public class DataSyncFailure
    {
    }
}
