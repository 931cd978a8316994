/*
 * Code-behind for the settings menu; loads markup and exposes DataContext through IView.
 */
using Mvvm.Core;

namespace Secretariat.WPF.Views
{
    public partial class SettingsMenuView : IView
    {
        public SettingsMenuView()
        {
            InitializeComponent();
        }

        object IView.DataContext { get { return DataContext; } set { DataContext = value; } }
    }
}
