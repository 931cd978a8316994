/*
 * The generate button fetches data from the view model's report generator, wraps it in an
 * XtraReport and opens it in a new preview window.
 */
using System.Windows;
using DevExpress.XtraReports.UI;
using Mvvm.Core;
using Secretariat.Core.ViewModel;

namespace Secretariat.WPF.Views
{
    public partial class GenerateQuickReportView : IView
    {
        public GenerateQuickReportView()
        {
            InitializeComponent();
        }

        private async void OnGenerateClick(object sender, RoutedEventArgs e)
        {
            // Nothing happens for another data context type or when the view model says a report
            // cannot be generated.
            if (!(DataContext is GenerateQuickReportViewModel vm) || !vm.CanGenerateReport())
                return;
            // The await resumes on the UI thread, so the preview window is created there.
            var report = new XtraReport { DataSource = await vm.GetReportGenerator().FetchData() };
            var window = new ReportPreviewWindow();
            window.PreviewControl.DocumentSource = report;
            window.Show();
        }

        object IView.DataContext { get { return DataContext; } set { DataContext = value; } }
    }
}
