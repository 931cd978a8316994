/*
 * Code-behind for the form type selector; loads markup, exposes DataContext through IView.
 */
using Mvvm.Core;

namespace Secretariat.WPF.Views
{
    public partial class FormTypeSelectorView : IView
    {
        public FormTypeSelectorView()
        {
            InitializeComponent();
        }

        object IView.DataContext { get { return DataContext; } set { DataContext = value; } }
    }
}
