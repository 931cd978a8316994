/*
 * Code-behind for editing a form trait; loads markup, exposes DataContext through IView.
 */
using Mvvm.Core;

namespace Secretariat.WPF.Views
{
    public partial class EditFormTraitScreenView : IView
    {
        public EditFormTraitScreenView()
        {
            InitializeComponent();
        }

        object IView.DataContext { get { return DataContext; } set { DataContext = value; } }
    }
}
