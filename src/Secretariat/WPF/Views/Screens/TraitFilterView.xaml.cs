/*
 * Code-behind for the trait filter; loads markup and exposes DataContext through IView.
 */
using Mvvm.Core;

namespace Secretariat.WPF.Views
{
    public partial class TraitFilterView : IView
    {
        public TraitFilterView()
        {
            InitializeComponent();
        }

        object IView.DataContext { get { return DataContext; } set { DataContext = value; } }
    }
}
