/*
 * Lets handlers veto shutdown: Send delivers one instance through the default MvvmLight messenger,
 * and a handler that sets PreventShutDown changes what the caller sees on return.
 */
using GalaSoft.MvvmLight.Messaging;

namespace Secretariat.Core.ViewModel.Messaging
{
    public class ShuttingDownMessage
    {
        public bool PreventShutDown { get; set; }

        public static ShuttingDownMessage Send()
        {
            var message = new ShuttingDownMessage();
            Messenger.Default.Send(message);
            return message;
        }

        public static void Register(object handler, System.Action<ShuttingDownMessage> onPreviewShutdownAction)
        {
            Messenger.Default.Register(handler, onPreviewShutdownAction, false);
        }

        public static void Unregister(object handler)
        {
            // Removes all of the handler's registrations on the default messenger, not only those
            // for this message type.
            Messenger.Default.Unregister(handler);
        }
    }
}
