using System.Windows.Controls;

namespace Secretariat.WPF.Views
{
    /// <summary>
    /// Hosts the window content; tracks whether the on-screen keyboard is shown.
    /// </summary>
    public class TouchKeyboardAwareDecorator : Decorator
    {
        public static bool IsMesa2 { get; }

        public bool KeyboardShowing { get; private set; }

        public void HideKeyboard()
        {
            KeyboardShowing = false;
        }
    }
}
