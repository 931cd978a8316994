namespace Secretariat.WPF.Views
{
    public partial class NumberListTraitDataView
    {
        /// <summary>
        /// Code-behind for the number list trait editor; it only loads markup.
        /// </summary>
        public NumberListTraitDataView()
        {
            InitializeComponent();
        }
    }
}
