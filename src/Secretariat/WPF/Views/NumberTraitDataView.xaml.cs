namespace Secretariat.WPF.Views
{
    public partial class NumberTraitDataView
    {
        /// <summary>
        /// Code-behind for the number trait editor; it only loads its markup.
        /// </summary>
        public NumberTraitDataView()
        {
            InitializeComponent();
        }
    }
}
