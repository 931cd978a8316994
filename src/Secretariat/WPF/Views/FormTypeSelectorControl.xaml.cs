/*
 * Code-behind for a form type selector user control that only loads its XAML and is marked as an
 * IView.
 */
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Command;
using LorroMex.Core.Log;
using Mvvm.Core;
using Secretariat.Core.ViewModel;

namespace Secretariat.WPF.Views {
    public partial class FormTypeSelectorControl : UserControl, IView {
        public FormTypeSelectorControl() {
            InitializeComponent();
        }
    }
}
