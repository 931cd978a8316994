/*
 * Code-behind for the pick list trait editor; it only loads its markup.
 */
namespace Secretariat.WPF.Views
{
    public partial class PickListTraitDataView
    {
        public PickListTraitDataView()
        {
            InitializeComponent();
        }
    }
}
