/*
 * Drives horizontal scrolling of a spreadsheet list box. The constructor finds the list's inner
 * ScrollViewer and hides its repeat buttons. Custom left and right buttons with fades are then
 * shown or collapsed from the current offset. Every scroll is animated through the
 * HorizontalScrollOffset dependency property, whose change callback hands each animated value to
 * ScrollToHorizontalOffset. When the view model reports a change of "Selected", the selected item,
 * unless frozen, is scrolled into view, and its container's size changes are tracked so it stays
 * visible when it resizes.
 */
namespace Secretariat.WPF.Views
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media.Animation;

    using Secretariat.Core.ViewModel;

    /// <summary>
    /// Interaction logic for FormDataSpreadSheet.xaml
    /// </summary>
    public partial class FormDataSpreadSheet
    {
        #region Fields

        public static readonly DependencyProperty HorizontalScrollOffsetProperty = DependencyProperty.Register(
            "HorizontalScrollOffset",
            typeof(double),
            typeof(FormDataSpreadSheet),
            new PropertyMetadata(0.0, OnHorizontalScrollOffsetPropertyChanged));

        private NewFormDataViewModel _vm;
        /// <summary>
        /// Container currently subscribed to SizeChanged, kept so the handler can be detached when
        /// the selection moves.
        /// </summary>
        private FrameworkElement _selectedColumn;
        /// <summary>
        /// Cached result of FindParent, filled on the first ParentView access.
        /// </summary>
        private NewFormDataView _parentView;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="FormDataSpreadSheet"/> class.
        /// </summary>
        public FormDataSpreadSheet()
        {
            InitializeComponent();

            DataContextChanged += OnDataContextChanged;
            ListScrollViewer = SpreadSheetListBox.GetDescendantByType<ScrollViewer>();
            // Both size and scroll changes feed OnScrollSizeChanged, so the edge buttons follow
            // the viewport as well as the offset.
            ListScrollViewer.SizeChanged += OnScrollSizeChanged;
            ListScrollViewer.ScrollChanged += OnScrollSizeChanged;
            // Disabling logical scrolling makes offsets pixel-based, which the arithmetic in
            // ScrollIntoView and the 100-unit button steps rely on.
            ListScrollViewer.CanContentScroll = false;
            HideScrollViewerButtons(ListScrollViewer);
        }

        private void OnScrollSizeChanged(object sender, EventArgs e)
        {
            if (ListScrollViewer.ScrollableWidth > 0)
            {
                // A 2-unit tolerance counts offsets near an end as at the end; with
                // ScrollableWidth 500, an offset of 498.5 collapses the right button and fade.
                if (ListScrollViewer.HorizontalOffset >= ListScrollViewer.ScrollableWidth - 2)
                {
                    RightScrollFade.Visibility = RightScrollButton.Visibility = Visibility.Collapsed;
                }
                else
                {
                    RightScrollFade.Visibility = RightScrollButton.Visibility = Visibility.Visible;
                }

                if (ListScrollViewer.HorizontalOffset <= 2)
                {
                    LeftScrollFade.Visibility = LeftScrollButton.Visibility = Visibility.Collapsed;
                }
                else
                {
                    LeftScrollFade.Visibility = LeftScrollButton.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // Nothing to scroll, so all four edge elements are hidden.
                RightScrollButton.Visibility = LeftScrollButton.Visibility = LeftScrollFade.Visibility = RightScrollFade.Visibility = Visibility.Collapsed;
            }
        }

        public void HideScrollViewerButtons(ScrollViewer scrollViewer)
        {
            // Besides collapsing the built-in repeat buttons, the viewer is dimmed to 75% opacity.
            scrollViewer.Opacity = 0.75f;
            foreach (RepeatButton button in scrollViewer.GetDescendantsByType<RepeatButton>())
            {
                button.Visibility = Visibility.Collapsed;
            }
        }

        public ScrollViewer ListScrollViewer { get; }

        #endregion

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaches from the previous view model before a new one is attached.
            if (_vm != null)
            {
                _vm.PropertyChanged -= OnViewModelPropertyChanged;
            }

            if (DataContext is NewFormDataViewModel vm)
            {
                _vm = vm;
                _vm.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Selected"))
            {
                // Stops tracking the previous selection's container.
                if (_selectedColumn != null) _selectedColumn.SizeChanged -= OnSelectedSizeChanged;
                // Selected items found in FrozenFormTraits are not scrolled to.
                if (!_vm.FrozenFormTraits.Contains(_vm.Selected))
                {
                    if (SpreadSheetListBox.ItemContainerGenerator.ContainerFromItem(_vm.Selected) 
                        is FrameworkElement uiElement)
                    {
                        _selectedColumn = uiElement;
                        _selectedColumn.SizeChanged += OnSelectedSizeChanged;
                        ScrollIntoView(uiElement);
                    }
                    else
                    {
                        // When no container exists for the item, the list box's own ScrollIntoView
                        // is used and no size tracking is set up.
                        SpreadSheetListBox.ScrollIntoView(_vm.Selected);
                    }
                }
            }
        }

        private void ScrollIntoView(UIElement item)
        {
            // X position of the item's left edge relative to the list box.
            double offset = item.TransformToVisual(SpreadSheetListBox).Transform(new Point(0, 0)).X;
            // How far the item's right edge, plus room for the right button, overshoots this
            // control; offset 700, width 200, button 30, ActualWidth 800 gives 130, so the
            // animation adds 30 + 130 = 160 to the offset.
            double screenRight = offset + item.RenderSize.Width + RightScrollButton.ActualWidth - ActualWidth;
            if (screenRight > 0)
            {
                // When the item plus button is wider than the control, the overshoot is dropped
                // and only the button width is scrolled.
                if ((item.RenderSize.Width + RightScrollButton.ActualWidth) > ActualWidth)
                {
                    screenRight = 0;
                }

                BeginAnimation(
                    HorizontalScrollOffsetProperty,
                    new DoubleAnimation(ListScrollViewer.HorizontalOffset, ListScrollViewer.HorizontalOffset + RightScrollButton.ActualWidth + screenRight, new Duration(TimeSpan.FromMilliseconds(200))));
            }
            else if (offset < LeftScrollButton.ActualWidth)
            {
                // A positive offset is clamped to 0, so the move is the button width plus 20. A
                // negative one scrolls further; at offset -50, button 30 and current 400, the
                // target is 400 - 30 - 50 - 20 = 300.
                if (offset > 0)
                {
                    offset = 0;
                }

                BeginAnimation(
                    HorizontalScrollOffsetProperty,
                    new DoubleAnimation(ListScrollViewer.HorizontalOffset - LeftScrollButton.ActualWidth + offset - 20, new Duration(TimeSpan.FromMilliseconds(200))));
            }
        }

        /// <summary>
        /// Gets the enclosing <see cref="NewFormDataView"/>.
        /// </summary>
        public NewFormDataView ParentView => _parentView ?? (_parentView = FindParent());

        /// <summary>
        /// Walks the logical Parent chain and returns null if no NewFormDataView encloses this
        /// control.
        /// </summary>
        private NewFormDataView FindParent()
        {
            FrameworkElement parent = Parent as FrameworkElement;
            while (parent != null)
            {
                if (parent is NewFormDataView) break;
                parent = parent.Parent as FrameworkElement;
            }

            return parent as NewFormDataView;
        }

        /// <summary>
        /// Re-runs ScrollIntoView when the tracked selection's container resizes.
        /// </summary>
        private void OnSelectedSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if(sender is UIElement uiElement)
            {
                ScrollIntoView(uiElement);
            }
        }

        /// <summary>
        /// Animates 100 units right from the current offset over 280 ms; the left handler mirrors
        /// it.
        /// </summary>
        private void OnScrollButtonClick(object sender, RoutedEventArgs e)
        {
            BeginAnimation(
            HorizontalScrollOffsetProperty,
            new DoubleAnimation(ListScrollViewer.HorizontalOffset + 100, new Duration(TimeSpan.FromMilliseconds(280))));
        }

        private void OnScrollButtonLeftClick(object sender, RoutedEventArgs e)
        {
            BeginAnimation(
            HorizontalScrollOffsetProperty,
            new DoubleAnimation(ListScrollViewer.HorizontalOffset - 100, new Duration(TimeSpan.FromMilliseconds(280))));
        }

        /// <summary>
        /// Runs for every animated frame, passing the new value straight to the scroll viewer.
        /// </summary>
        private static void OnHorizontalScrollOffsetPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((FormDataSpreadSheet)d).ListScrollViewer.ScrollToHorizontalOffset((double)e.NewValue);
        }

        public double HorizontalScrollOffset
        {
            get => (double)GetValue(HorizontalScrollOffsetProperty);
            set => SetValue(HorizontalScrollOffsetProperty, value);
        }
    }
}
