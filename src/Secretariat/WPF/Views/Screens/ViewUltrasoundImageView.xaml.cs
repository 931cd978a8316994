/*
 * Code-behind for ViewUltrasoundImageView; loads markup and exposes DataContext through IView.
 */
using Mvvm.Core;

namespace Secretariat.WPF.Views
{
    public partial class ViewUltrasoundImageView : IView
    {
        public ViewUltrasoundImageView()
        {
            InitializeComponent();
        }

        object IView.DataContext { get { return DataContext; } set { DataContext = value; } }
    }
}
