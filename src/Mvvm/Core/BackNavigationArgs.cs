/*
 * Carries a back-navigation request through the MvvmLight default messenger. RequestNavigateBack
 * broadcasts a new instance with IsBackNavigationRequested set, while Invalidate is one shared
 * instance whose flag stays false.
 */
namespace Mvvm.Core
{
    using GalaSoft.MvvmLight.Messaging;

    public class BackNavigationArgs
    {
        #region Fields

        public bool Handled { get; set; }

        #endregion

        #region Factory methods

        /// <summary>
        /// This one instance is shared by every reader, so setting Handled on it is visible to all
        /// of them.
        /// </summary>
        public static BackNavigationArgs Invalidate { get; } = new BackNavigationArgs();

        public static void RequestNavigateBack()
        {
            var args = new BackNavigationArgs { IsBackNavigationRequested = true };

            Messenger.Default.Send(args);
        }

        #endregion

        #region Properties

        public bool IsBackNavigationRequested { get; private set; }

        #endregion
    }
}
