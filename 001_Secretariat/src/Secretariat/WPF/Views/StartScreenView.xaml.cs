using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Mvvm.Core;
using Secretariat.Core.ViewModel;

namespace Secretariat.WPF.Views
{
    public partial class StartScreenView : IView
    {
        public StartScreenView()
        {
            InitializeComponent();
        }

        object IView.DataContext { get { return DataContext; } set { DataContext = value; } }

        /// <summary>
        /// Fills the grid with one button per item, each selecting its item; customize places the
        /// button and returns its content. The grid starts with one row.
        /// </summary>
        public static void CreateSelectableHeader<T>(IList<MenuItem<T>> items, Grid grid,
            Func<MenuItem<T>, Grid, TextBlock, UIElement, int, FrameworkElement> customize)
        {
            grid.Children.Clear();
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            grid.RowDefinitions.Add(new RowDefinition());
            if (items == null)
            {
                return;
            }
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var header = new TextBlock { Text = item.Text, DataContext = item };
                var button = new Button { DataContext = item, Command = item.SelectedCommand };
                grid.Children.Add(button);
                button.Content = customize(item, grid, header, button, i);
            }
        }
    }
}
