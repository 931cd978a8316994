/*
 * Code-behind for the login screen; exposes its DataContext through IView and copies the password
 * into the view model.
 */
using System.Windows;
using System.Windows.Controls;
using Mvvm.Core;
using Secretariat.Core.ViewModel;

namespace Secretariat.WPF.Views
{
    public partial class LoginScreenView : IView
    {
        public LoginScreenView()
        {
            InitializeComponent();
        }

        object IView.DataContext { get { return DataContext; } set { DataContext = value; } }

        /// <summary>
        /// PasswordBox.Password cannot be bound, so each change is pushed to the view model by
        /// hand.
        /// </summary>
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is LoginScreenViewModel vm)
                vm.Password = ((PasswordBox)sender).Password;
        }
    }
}
