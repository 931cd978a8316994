/*
 * Builds one button per rating value, from the view model's minimum to maximum inclusive, each
 * sending its value through the rating command.
 */
using System.Windows;
using System.Windows.Controls;
using Secretariat.Core.ViewModel;

namespace Secretariat.WPF.Views
{
    public partial class RatingTraitDataView
    {
        public RatingTraitDataView()
        {
            InitializeComponent();
            // The buttons are rebuilt on every data context change.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Cleared first so old buttons never survive a new view model; a minimum above the
            // maximum leaves no buttons.
            RatingButtons.Children.Clear();
            if (DataContext is RatingTraitDataViewModel vm)
                for (var i = vm.MinValue; i <= vm.MaxValue; i++)
                    RatingButtons.Children.Add(new Button { Content = i, Command = vm.RatingCommand, CommandParameter = i });
        }
    }
}
