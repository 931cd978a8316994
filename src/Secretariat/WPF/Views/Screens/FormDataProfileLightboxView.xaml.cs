/*
 * Code-behind for the form data profile lightbox; loads markup and exposes DataContext through
 * IView.
 */
using Mvvm.Core;

namespace Secretariat.WPF.Views
{
    public partial class FormDataProfileLightboxView : IView
    {
        public FormDataProfileLightboxView()
        {
            InitializeComponent();
        }

        object IView.DataContext { get { return DataContext; } set { DataContext = value; } }
    }
}
