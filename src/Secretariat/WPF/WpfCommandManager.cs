using Secretariat.Core.Ioc;

namespace Secretariat.WPF
{
    /// <summary>
    /// Also asks WPF to requery its commands, so bound buttons update their enabled state.
    /// </summary>
    public class WpfCommandManager : DefaultCommandManager
    {
        protected override void RaiseInvalidateRequery()
        {
            base.RaiseInvalidateRequery();
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }
}
