using System.Windows.Controls;

namespace Secretariat.WPF.Views
{
    /// <summary>
    /// The bar a screen puts at its top; MainWindow lifts it into the window's action bar row.
    /// </summary>
    public class ActionBarDecorator : Border
    {
    }
}
