/*
 * Code-behind for the checkbox trait editor; it only loads its markup.
 */
namespace Secretariat.WPF.Views
{
    public partial class CheckboxTraitDataView
    {
        public CheckboxTraitDataView()
        {
            InitializeComponent();
        }
    }
}
