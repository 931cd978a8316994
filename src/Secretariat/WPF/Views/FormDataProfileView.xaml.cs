/*
 * Expands or collapses the profile panel with a 250 ms height animation whenever
 * ToggleProfileButton is checked or unchecked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Mvvm.Core;

namespace Secretariat.WPF.Views
{
    public partial class FormDataProfileView : IView
    {
        public FormDataProfileView()
        {
            InitializeComponent();
            ToggleProfileButton.Checked += OnToggleProfileChanged;
            ToggleProfileButton.Unchecked += OnToggleProfileChanged;
        }

        private void OnToggleProfileChanged(object sender, RoutedEventArgs e)
        {
            if (ToggleProfileButton.IsChecked == true)
            {
                // Target height is the items' height plus 32, capped by GetMaxHeight: items of 700
                // with a 640 cap open to 640.
                ProfileDataBorder.BeginAnimation(HeightProperty, 
                    new DoubleAnimation(System.Math.Min(GetMaxHeight(), ProfileDataItems.ActualHeight + 32), new Duration(System.TimeSpan.FromMilliseconds(250))));
            }
            else
            {
                ProfileDataBorder.BeginAnimation(HeightProperty, 
                    new DoubleAnimation(0, new Duration(System.TimeSpan.FromMilliseconds(250))));
            }
        }

        public double? MaxContentHeight { get; set; }

        private double GetMaxHeight()
        {
            // A set MaxContentHeight wins; otherwise the scroll viewer's MaxHeight applies, but
            // never above 640.
            if (MaxContentHeight != null)
                return MaxContentHeight.Value;

            return System.Math.Min(ProfileScrollViewer.MaxHeight, 640);
        }

        object IView.DataContext { get { return DataContext; } set { DataContext = value; } }
    }
}
