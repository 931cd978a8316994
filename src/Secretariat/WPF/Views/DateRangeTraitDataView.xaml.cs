/*
 * Code-behind for the date range trait editor; it only loads markup.
 */
namespace Secretariat.WPF.Views
{
    public partial class DateRangeTraitDataView
    {
        public DateRangeTraitDataView()
        {
            InitializeComponent();
        }
    }
}
