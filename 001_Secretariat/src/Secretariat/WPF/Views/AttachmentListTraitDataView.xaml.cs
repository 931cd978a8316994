namespace Secretariat.WPF.Views
{
    public partial class AttachmentListTraitDataView
    {
        public AttachmentListTraitDataView()
        {
            InitializeComponent();
        }
    }
}
