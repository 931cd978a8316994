namespace Secretariat.WPF.Views
{
    public partial class LightboxView
    {
        public LightboxView()
        {
            InitializeComponent();
        }
    }
}
