/*
 * Code-behind for license info; loads markup and exposes DataContext through IView.
 */
using Mvvm.Core;

namespace Secretariat.WPF.Views
{
    public partial class LicenseInfoView : IView
    {
        public LicenseInfoView()
        {
            InitializeComponent();
        }

        object IView.DataContext { get { return DataContext; } set { DataContext = value; } }
    }
}
