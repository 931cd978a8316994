/*
 * Code-behind for the reset password screen; exposes its DataContext through IView and copies both
 * password boxes into the view model.
 */
using System.Windows;
using System.Windows.Controls;
using Mvvm.Core;
using Secretariat.Core.ViewModel;

namespace Secretariat.WPF.Views
{
    public partial class ResetPasswordView : IView
    {
        public ResetPasswordView()
        {
            InitializeComponent();
        }

        object IView.DataContext { get { return DataContext; } set { DataContext = value; } }

        /// <summary>
        /// PasswordBox.Password cannot be bound, so each change is copied by hand; another data
        /// context type is ignored.
        /// </summary>
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is ResetPasswordViewModel vm)
                vm.Password = ((PasswordBox)sender).Password;
        }

        /// <summary>
        /// Same as above, for the confirmation box.
        /// </summary>
        private void OnConfirmPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is ResetPasswordViewModel vm)
                vm.ConfirmPassword = ((PasswordBox)sender).Password;
        }
    }
}
