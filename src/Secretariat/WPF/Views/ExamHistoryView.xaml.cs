/*
 * Builds the exam history table in code-behind: a scrolling header grid, one grid per result row
 * whose column widths follow the header buttons, and a frozen first column that scrolls vertically
 * with the rows. It listens to the view model's PropertyChanged and rebuilds the column headers or
 * exam type buttons when Headers or ExamTypes change. Row grids fill themselves when loaded and
 * subscribe to header size changes; the matching detach actions are kept per grid and run on
 * unload or reload. Scrolling the main list drives the header and frozen column offsets. A click
 * opens an exam only when the item pressed is the selected item at mouse up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Mvvm.Core;
using Secretariat.Core.Model;
using Secretariat.Core.ViewModel;

namespace Secretariat.WPF.Views
{
    public partial class ExamHistoryView : IView
    {
        /// <summary>
        /// The view model currently subscribed to, kept so its PropertyChanged handler can be
        /// removed when the DataContext changes.
        /// </summary>
        private ExamHistoryViewModel _viewModel;

        /// <summary>
        /// Background for odd-indexed cells in CreateRowCell when the caller passes no other
        /// alternate brush.
        /// </summary>
        public static readonly Brush AlternateColor = new SolidColorBrush(Color.FromRgb(241, 241, 241));

        public ExamHistoryView()
        {
            // Subscribed before InitializeComponent, so a DataContext assigned while the XAML
            // loads still attaches the view model.
            DataContextChanged += OnDataContextChanged;
            InitializeComponent();

            // One converter instance is shared by every exam type header binding made in
            // CustomizeExamTypeHeader.
            _selectedBrushConverter = new SelectedForegroundBrushConverter(ResourceKeys.GetBrightThemeBrush(this));
        }

        object IView.DataContext { get { return DataContext; } set { DataContext = value; } }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_viewModel != null)
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;

            // If the new DataContext is not an ExamHistoryViewModel, no handler is attached and
            // _viewModel still refers to the previous, now unsubscribed, instance.
            if (DataContext is ExamHistoryViewModel viewModel)
            {
                _viewModel = viewModel;
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // nameof only produces the string "Headers" at compile time, so this check does not
            // read _viewModel; the rebuild is queued through BeginInvokeOnUI rather than run
            // inline.
            if (e.PropertyName.Equals(nameof(_viewModel.Headers)))
            {
                Application.Current.BeginInvokeOnUI(InvalidateExamHistoryHeader);
            }
            if (e.PropertyName.Equals(nameof(_viewModel.ExamTypes)))
            {
                Application.Current.BeginInvokeOnUI(InvalidateExamTypes);
            }
        }

        private void InvalidateExamTypes()
        {
            // CustomizeExamTypeHeader is handed over as the callback that places each exam type
            // button and styles its header text.
            StartScreenView.CreateSelectableHeader(
               _viewModel.ExamTypes, ExamTypeHeader, CustomizeExamTypeHeader);
        }

        private System.Windows.FrameworkElement CustomizeExamTypeHeader(
            MenuItem<Form> menuItem, Grid examTypeGrid, TextBlock header, System.Windows.UIElement button, int index)
        {
            // Up to three types sit in one row with a column each. With four, indexes 0 and 1 take
            // row 0, and 2 and 3 go to columns 0 and 1 of row 1, giving a 2x2 block. With five or
            // more, indexes 0 to 2 make three columns and later ones wrap by index % 3 and index /
            // 3, so index 6 lands in column 0, row 2.
            if (_viewModel.ExamTypes.Count <= 3 ||
                (_viewModel.ExamTypes.Count == 4 && index < 2) || (index < 3 && _viewModel.ExamTypes.Count > 4))
            {
                examTypeGrid.ColumnDefinitions.Add(new ColumnDefinition());
                Grid.SetColumn(button, index);
            }
            else if (_viewModel.ExamTypes.Count == 4)
            {
                if (index == 2)
                    examTypeGrid.RowDefinitions.Add(new RowDefinition());

                Grid.SetColumn(button, index % 2);
                Grid.SetRow(button, 1);
            }
            else
            {
                Grid.SetColumn(button, index % 3);
                var bottomRow = index / 3;
                Grid.SetRow(button, bottomRow);
                if (bottomRow + 1 != examTypeGrid.RowDefinitions.Count)
                    examTypeGrid.RowDefinitions.Add(new RowDefinition());
            }

            header.TextAlignment = System.Windows.TextAlignment.Center;
            header.HorizontalAlignment = HorizontalAlignment.Center;
            // Foreground follows the IsSelected value of the header's data context, turned into a
            // brush by the shared converter.
            header.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("IsSelected")
            {
                Converter = _selectedBrushConverter,
            });
            return header;
        }

        private void InvalidateExamHistoryHeader()
        {
            var i = 0;

            // Both header grids are cleared before the null check, so missing Headers leave an
            // empty header rather than stale columns.
            ExamHistoryHeader.ColumnDefinitions.Clear();
            ExamHistoryHeader.Children.Clear();
            ColumnHeaderFreeze.Children.Clear();

            if (_viewModel?.Headers == null)
                return;

            foreach (var item in _viewModel.Headers)
            {
                var button = CreateColumnHeader(item, i);
                // The first header is built twice because a WPF element can have only one parent:
                // one copy scrolls with the table, the other stays in the frozen area at
                // MinFreezeWidth.
                if (i == 0)
                {
                    var frozenHeaderButton = CreateColumnHeader(item, i);
                    frozenHeaderButton.Width = MinFreezeWidth;
                    ColumnHeaderFreeze.Children.Add(frozenHeaderButton);
                }

                // Row grids copy the resulting widths through SizeChanged in OnGridRowLoaded, so
                // header and cells stay aligned.
                ExamHistoryHeader.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { MinWidth = MinColumnWidth});
                ExamHistoryHeader.Children.Add(button);

                Grid.SetColumn(button, i);

                i++;
            }
        }

        /// <summary>
        /// Builds a header button showing either the column's icon or its text; the first text
        /// column is left-aligned, the rest centred.
        /// </summary>
        private System.Windows.Controls.Button CreateColumnHeader(FormDataColumnHeader item, int i)
        {
            var button = new System.Windows.Controls.Button();
            button.Template = ResourceKeys.GetModernButtonStyle(this);
            button.Padding = new Thickness(4, 0, 4, 0);

            if (item.HasIcon)
            {
                button.Content = new Icons.AppIconView
                {
                    Icon = item.Icon,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Height = 22,
                    Foreground = System.Windows.Media.Brushes.DimGray,
                    Margin = new Thickness(6, 10, 6, 10)
                };
            }
            else
            {
                button.Content = new TextBlock
                {
                    Text = item.Text,
                    Margin = new Thickness(4, 10, 4, 10),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontFamily = new System.Windows.Media.FontFamily("Roboto"),
                    FontSize = 22,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = i == 0 ? TextAlignment.Left : TextAlignment.Center
                };
            }

            button.Command = _viewModel.ShowHeaderInfoCommand;
            // The column index is the command parameter, so ShowHeaderInfoCommand receives the
            // position of the clicked header.
            button.CommandParameter = i;

            return button;
        }

        public const int MinFreezeWidth = 65;
        /// <summary>
        /// Also the width at which InvalidateFreezeColumnVisibility treats the first column as
        /// collapsed.
        /// </summary>
        public const int MinColumnWidth = 40;

        private readonly SelectedForegroundBrushConverter _selectedBrushConverter;
        private static readonly ExamDateConverter DateConverter = new ExamDateConverter();
        /// <summary>
        /// Maps each loaded row grid to one combined action that removes every SizeChanged handler
        /// it added; without it, header buttons would keep calling handlers for rows that are gone.
        /// </summary>
        private readonly Dictionary<Grid, Action> _rowHandlerCleanup = new Dictionary<Grid, Action>();

        private void DetachRowHandlers(Grid rowGrid)
        {
            if (_rowHandlerCleanup.TryGetValue(rowGrid, out var detach))
            {
                // The entry is removed before invoking, so each stored detach action runs at most
                // once.
                _rowHandlerCleanup.Remove(rowGrid);
                detach?.Invoke();
            }
        }

        private void OnGridRowUnloaded(object sender, RoutedEventArgs e)
        {
            var rowGrid = (Grid) sender;
            rowGrid.Unloaded -= OnGridRowUnloaded;
            DetachRowHandlers(rowGrid);
        }

        /// <summary>
        /// Rebuilds a row from scratch on every load, first dropping the cells and handlers from
        /// any earlier load. Each column width starts at the matching header's ActualWidth, say
        /// 120, and then tracks that header's size changes.
        /// </summary>
        private void OnGridRowLoaded(object sender, RoutedEventArgs e)
        {
            var rowGrid = ((Grid) sender);
            var result = rowGrid.DataContext as FormDataRowData;

            DetachRowHandlers(rowGrid);
            rowGrid.ColumnDefinitions.Clear();
            rowGrid.Children.Clear();

            if (result == null)
                return;

            var i = 0;
            Action detach = null;
            foreach (var item in result.Headers)
            {
                var border = CreateRowCell(i, item, null, 20, result);
               
                var cd = new ColumnDefinition();

                try
                {

                    // If there are fewer header buttons than row headers, the Children indexer
                    // throws; the error is logged and the column keeps the default star width.
                    var header = (FrameworkElement) ExamHistoryHeader.Children[i];
                    SizeChangedEventHandler onHeaderSizeChanged = (o, args) =>
                    {
                        cd.Width = new GridLength(args.NewSize.Width);
                    };
                    header.SizeChanged += onHeaderSizeChanged;
                    // Delegates combine with +=, so starting from null this collects one removal
                    // per subscribed header.
                    detach += () => header.SizeChanged -= onHeaderSizeChanged;

                    cd.Width = new GridLength(header.ActualWidth);
                }
                catch (Exception ex)
                {
                    App.Logger.Error(ex.Message, ex);
                }

                rowGrid.ColumnDefinitions.Add(cd);
                 rowGrid.Children.Add(border);
                Grid.SetColumn(border, i);

                i++;
            }


            // Keeps the frozen column's item as tall as this row, so the two lists stay level.
            SizeChangedEventHandler onRowSizeChanged = (s, args) =>
            {
                if (ColumnFreezeListBox.ItemContainerGenerator.ContainerFromItem(result) is FrameworkElement fe)
                    fe.Height = rowGrid.ActualHeight;
            };
            rowGrid.SizeChanged += onRowSizeChanged;
            detach += () => rowGrid.SizeChanged -= onRowSizeChanged;
            _rowHandlerCleanup[rowGrid] = detach;
            // Removing before adding stops a grid that loads several times from holding the
            // handler twice.
            rowGrid.Unloaded -= OnGridRowUnloaded;
            rowGrid.Unloaded += OnGridRowUnloaded;
        }

        /// <summary>
        /// Static so both row grids and frozen cells share it. Odd header indexes get the alternate
        /// background, even ones white. Date columns show two or three lines from the same
        /// Row[headerIndex] value, with converter parameters 1, 2 and 3.
        /// </summary>
        public static System.Windows.Controls.Border CreateRowCell(int headerIndex, FormDataColumnHeader item, Brush alternateColor = null, int fontSize = 20, FormDataRowData row = null)
        {
            var border = new System.Windows.Controls.Border { Padding = new Thickness(0, 6, 0, 6), Background = headerIndex % 2 != 0 ? (alternateColor ?? AlternateColor) : System.Windows.Media.Brushes.White };

            if (item.Type == FormDataColumnHeaderType.Date)
            {
                var stackPanel = new StackPanel();
                border.Child = stackPanel;

                var firstLine = new TextBlock
                {
                    Margin = new Thickness(10, 10, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = System.Windows.Media.Brushes.Black,
                    FontFamily = new System.Windows.Media.FontFamily("Roboto"),
                    FontSize = 16,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                firstLine.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding($"Row[{headerIndex}]")
                {
                    Converter = DateConverter,
                    ConverterParameter = 1
                });
                stackPanel.Children.Add(firstLine);

                var secondLine = new TextBlock
                {
                    Margin = new Thickness(10, 0, 10, 10),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = System.Windows.Media.Brushes.Black,
                    FontFamily = new System.Windows.Media.FontFamily("Roboto"),
                    FontSize = 24,
                    FontWeight = FontWeights.Bold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                secondLine.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding($"Row[{headerIndex}]")
                {
                    Converter = DateConverter,
                    ConverterParameter = 2
                });
                stackPanel.Children.Add(secondLine);


                if (row != null)
                {
                    // A null SortDate also compares unequal here and gets the third line.
                    if (row.SortDate?.Year != DateTime.Now.Year)
                    {
                        // The second line drops its bottom margin so the third line supplies the
                        // spacing below.
                        secondLine.Margin = new Thickness(10, 0, 10, 0);

                        var thirdLine = new TextBlock
                        {
                            Margin = new Thickness(10, 0, 10, 10),
                            VerticalAlignment = VerticalAlignment.Center,
                            Foreground = System.Windows.Media.Brushes.Black,
                            FontFamily = new System.Windows.Media.FontFamily("Roboto"),
                            FontSize = 14,
                            TextTrimming = TextTrimming.CharacterEllipsis
                        };
                        thirdLine.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding($"Row[{headerIndex}]")
                        {
                            Converter = DateConverter,
                            ConverterParameter = 3
                        });
                        stackPanel.Children.Add(thirdLine);
                    }
                }
            }
            else
            {
                var textBox = new TextBlock
                {
                    Margin = new Thickness(4, 8, 4, 8),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontFamily = new System.Windows.Media.FontFamily("Roboto"),
                    FontSize = fontSize,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxHeight = 110
                };
                textBox.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding($"Row[{headerIndex}]"));
                textBox.HorizontalAlignment = HorizontalAlignment.Center;
                border.Child = textBox;
            }

            return border;
        }

        private void OnListBoxLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is ListBox rowsList)
            {
                // Hooks the inner ScrollViewer, because ListBox exposes no ScrollChanged of its
                // own.
                var scrollViewer = rowsList.GetDescendantByType<ScrollViewer>();
                scrollViewer.ScrollChanged += OnListBoxScrollChanged;
            }
        }

        private ScrollViewer _columnFreezeScrollViewer;
        private object _selected;

        private void OnLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Acts only when the item pressed on mouse down is now the selected item, then clears
            // the selection so the same row can be clicked again.
            if (ListsBox.SelectedItem == _selected && _selected != null)
            {
                var viewModel = DataContext as ExamHistoryViewModel;
                viewModel?.SelectExam((RowDataViewModel<FormDataSearchResult>)viewModel.SelectedExam);
                ListsBox.SelectedIndex = -1;
            }
        }

        private void OnLeftMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject dependencyObject)
            {
                // ContainerFromElement returns the ListBoxItem holding the clicked element; a
                // click outside any item stores null, and the mouse up then does nothing.
                var container = ItemsControl.ContainerFromElement((ListBox) sender, dependencyObject) as ListBoxItem;
                _selected = container?.DataContext;
            }
        }

        private void OnListBoxScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var sv = (ScrollViewer)sender;

            // When the vertical bar shows, a negative right margin widens the viewer by the bar's
            // width.
            sv.Margin = sv.ComputedVerticalScrollBarVisibility == Visibility.Visible ? new Thickness(0,0,-SystemParameters.VerticalScrollBarWidth, 0) : new Thickness(0);

            // The frozen column's ScrollViewer is looked up on the first scroll and cached.
            if (_columnFreezeScrollViewer == null)
            {
                _columnFreezeScrollViewer = ColumnFreezeListBox.GetDescendantByType<ScrollViewer>();
                _columnFreezeScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
            }
            _columnFreezeScrollViewer.ScrollToVerticalOffset(sv.VerticalOffset);

            HeaderScrollViewer.ScrollToHorizontalOffset(sv.HorizontalOffset);
            HeaderScrollViewer.ScrollToVerticalOffset(sv.VerticalOffset);

            InvalidateFreezeColumnVisibility();
        }

        private void InvalidateFreezeColumnVisibility()
        {
            if (ExamHistoryHeader.Children.Count <= 0 || !(ExamHistoryHeader.Children[0] is FrameworkElement firstHeader))
            {
                ColumnHeaderFreeze.Visibility = Visibility.Hidden;
                return;
            }
            
            // The frozen header shows when the first column has shrunk to MinColumnWidth, within
            // 0.1, or the list is scrolled horizontally.
            var v = Math.Abs(firstHeader.ActualWidth - MinColumnWidth) < 0.1 || IsHorizontalScroll ? Visibility.Visible : Visibility.Hidden;
            
            if (v != ColumnHeaderFreeze.Visibility)
                ColumnHeaderFreeze.Visibility = v;
        }
        
        /// <summary>
        /// True only if the content is wider than the viewport and scrolled more than 10 pixels:
        /// content 1200, viewport 900, offset 5 gives false.
        /// </summary>
        public bool IsHorizontalScroll
        {
            get
            {
                var scrollViewer = ListsBox.GetDescendantByType<ScrollViewer>();
                if (scrollViewer != null && scrollViewer.HorizontalScrollBarVisibility != ScrollBarVisibility.Disabled)
                {
                    if (scrollViewer.Content is FrameworkElement content)
                        return content.ActualWidth > scrollViewer.ViewportWidth && scrollViewer.HorizontalOffset > 10;
                }

                return false;
            }
        }

        private void OnListBoxManipulationBoundaryFeedback(object sender,
            System.Windows.Input.ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking it handled stops WPF from shifting the window when touch panning hits the
            // end of the list.
            e.Handled = true;
        }

        private void OnRowHeaderGridLoaded(object sender, RoutedEventArgs e)
        {
            var grid = (Grid) sender;

            // Runs once per grid, because columns already present mean the cell was built.
            if (grid.ColumnDefinitions.Count != 0 || _viewModel.Headers.Count <= 0)
                return;

            // The frozen cell shows column 0 of the row at the fixed MinFreezeWidth, left-aligned.
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(MinFreezeWidth)});
            var border = CreateRowCell(0, _viewModel.Headers[0], null, 20, grid.DataContext as FormDataRowData);
            border.HorizontalAlignment = HorizontalAlignment.Left;
            grid.Children.Add(border);
        }
    }
}
