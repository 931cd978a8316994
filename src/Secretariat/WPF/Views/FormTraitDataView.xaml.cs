/*
 * Code-behind for the form trait editor; it only loads its markup.
 */
namespace Secretariat.WPF.Views
{
    public partial class FormTraitDataView
    {
        public FormTraitDataView()
        {
            InitializeComponent();
        }
    }
}
