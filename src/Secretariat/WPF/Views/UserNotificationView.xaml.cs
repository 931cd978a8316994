/*
 * Code-behind for user notifications; loads markup and exposes DataContext through IView.
 */
using Mvvm.Core;

namespace Secretariat.WPF.Views
{
    public partial class UserNotificationView : IView
    {
        public UserNotificationView()
        {
            InitializeComponent();
        }

        object IView.DataContext { get { return DataContext; } set { DataContext = value; } }
    }
}
