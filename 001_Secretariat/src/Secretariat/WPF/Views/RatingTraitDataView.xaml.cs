namespace Secretariat.WPF.Views
{
    public partial class RatingTraitDataView
    {
        public RatingTraitDataView()
        {
            InitializeComponent();
        }
    }
}
