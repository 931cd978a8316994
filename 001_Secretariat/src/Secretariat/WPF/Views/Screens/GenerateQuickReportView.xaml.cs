using Mvvm.Core;

namespace Secretariat.WPF.Views
{
    public partial class GenerateQuickReportView : IView
    {
        public GenerateQuickReportView()
        {
            InitializeComponent();
        }

        object IView.DataContext { get { return DataContext; } set { DataContext = value; } }
    }
}
