/*
 * Static relay between screen messages and whatever hosts screens. Show requests are raised
 * synchronously, with the message as sender. Hide requests are raised with a null sender and, when
 * Mvvm.Current exists, are queued onto the UI thread through BeginInvokeOnUI.
 */
namespace Mvvm.Core
{
    using System;

    public static class ScreenChangerHub
    {
        public static event EventHandler<ScreenRequest> ShowScreenRequested;

        public static event EventHandler<ScreenRequest> HideScreenRequested;

        private static void RaiseHideScreenRequest(ScreenRequest e)
        {
            // Copying the delegate first means the null check and the later, possibly deferred,
            // call use the same subscriber list, so handlers added after this point do not receive
            // this request.
            EventHandler<ScreenRequest> handler = HideScreenRequested;
            if (handler != null)
            {
                if (Mvvm.Current != null)
                {
                    Mvvm.Current.BeginInvokeOnUI(() => handler(null, e));
                }
                else
                {
                    handler(null, e);
                }
            }
        }

        internal static void SendShowScreenRequest(ScreenChangeMessage screenMessage)
        {
            RaiseShowScreenRequest(screenMessage);
        }

        internal static void SendHideScreenRequest(ScreenChangeMessage screenMessage)
        {
            RaiseHideScreenRequest(new ScreenRequest(screenMessage));
        }

        private static void RaiseShowScreenRequest(ScreenChangeMessage msg)
        {
            ShowScreenRequested?.Invoke(msg, new ScreenRequest(msg));
        }
    }
}
