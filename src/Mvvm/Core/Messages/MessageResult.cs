/*
 * Outcome of a message or dialog; None is the zero value, so an unset result reads as None.
 */
namespace Mvvm.Core.Messages
{
    public enum MessageResult
    {
        None,
        OK,
        Cancel
    }
}
