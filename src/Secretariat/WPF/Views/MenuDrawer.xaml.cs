namespace Secretariat.WPF.Views
{
    public partial class MenuDrawer
    {
        /// <summary>
        /// Code-behind for the menu drawer; it only loads its markup.
        /// </summary>
        public MenuDrawer()
        {
            InitializeComponent();
        }
    }
}
