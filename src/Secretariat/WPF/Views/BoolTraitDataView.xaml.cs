/*
 * Code-behind for the boolean trait editor; it only loads its markup.
 */
namespace Secretariat.WPF.Views
{
    public partial class BoolTraitDataView
    {
        public BoolTraitDataView()
        {
            InitializeComponent();
        }
    }
}
