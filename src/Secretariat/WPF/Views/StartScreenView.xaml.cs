using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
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

        private object _selected;

        /// <summary>
        /// A tap drills into a row, as ExamHistoryView opens an exam: only when the row pressed is
        /// still the selected row at mouse-up.
        /// </summary>
        private void OnLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (ItemsListBox.SelectedItem == _selected && _selected is StartScreenItem item)
            {
                (DataContext as StartScreenViewModel)?.SelectItem(item);
                // Clearing the selection lets a later tap on the same row select it anew.
                ItemsListBox.SelectedIndex = -1;
            }
        }

        private void OnLeftMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject dependencyObject)
                _selected = (ItemsControl.ContainerFromElement((ListBox)sender, dependencyObject) as ListBoxItem)?.DataContext;
        }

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
