/*
 * Code-behind for the search panel; it only loads its markup.
 */
namespace Secretariat.WPF.Views
{
    public partial class SearchPanel
    {
        public SearchPanel()
        {
            InitializeComponent();
        }
    }
}
