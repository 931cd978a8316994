/*
 * Code-behind for the form editor; exposes its DataContext through IView.
 */
using Mvvm.Core;

namespace Secretariat.WPF.Views
{
    public partial class EditFormView : IView
    {
        public EditFormView()
        {
            InitializeComponent();
        }

        object IView.DataContext { get { return DataContext; } set { DataContext = value; } }
    }
}
