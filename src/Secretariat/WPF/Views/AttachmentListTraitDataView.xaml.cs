/*
 * Code-behind for the attachment list editor: the add button opens a file picker and passes the
 * chosen path to the view model's add command.
 */
using System.Windows;
using Microsoft.Win32;
using Secretariat.Core.ViewModel;

namespace Secretariat.WPF.Views
{
    public partial class AttachmentListTraitDataView
    {
        public AttachmentListTraitDataView()
        {
            InitializeComponent();
        }

        private void OnAddClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();
            // A cancelled dialog or another data context type does nothing.
            if (DataContext is AttachmentListTraitDataViewModel vm && dialog.ShowDialog() == true)
                vm.AddCommand.Execute(dialog.FileName);
        }
    }
}
