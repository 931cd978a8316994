/*
 * A date-entry control that binds to a DateTimeTraitDataViewModel taken from its DataContext and
 * keeps that view model's month, day and year selection flags in step with whether the item is
 * selected and visible. It re-evaluates this on each DataContext change and each Selected event
 * from the view model. Key presses that map to a num-pad key are passed to the view model, which
 * decides whether the event counts as handled. The radio button handlers make a checked button
 * take focus, and keyboard focus on a button selects the view model if it is not already selected.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Secretariat.Core.ViewModel;

namespace Secretariat.WPF.Views
{
    /// <summary>
    /// Interaction logic for DateTraitDataInputItem.xaml
    /// </summary>
    [SuppressMessage("ReSharper", "RedundantNameQualifier")]
    public partial class DateTraitDataInputItem : UserControl
    {
        /// <summary>
        /// Bound view model; its Selected event stays subscribed while it is held, and it is null
        /// until a DateTimeTraitDataViewModel arrives as DataContext.
        /// </summary>
        private DateTimeTraitDataViewModel _viewModel;

        /// <summary>
        /// Init the UI
        /// </summary>
        public DateTraitDataInputItem()
        {
            InitializeComponent();

            // Binding on each DataContext change means every later swap of the view model moves
            // the Selected subscription along with it.
            DataContextChanged += OnDataContextChanged;
        }

        /// <inheritdoc />
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (_viewModel == null)
            {
                return;
            }

            // Keys with no num-pad meaning give null and are left unhandled, so they keep routing
            // normally.
            var key = NumPadView.ToNumPadKey(e);
            if (key == null)
            {
                return;
            }

            // Handled takes the view model's answer, so a key it rejects still bubbles to parent
            // elements.
            e.Handled = _viewModel.HandleNumPadKey(key.Value);
        }

        /// <summary>
        /// Bind viewmodel
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_viewModel != null)
            {
                // Detaching the previous view model first stops an old instance from calling back
                // into this control.
                _viewModel.Selected -= OnViewModelSelected;
            }

            var viewModel = e.NewValue as DateTimeTraitDataViewModel;
            if (viewModel != null)
            {
                _viewModel = viewModel;
                _viewModel.Selected += OnViewModelSelected;
            }

            // Runs even when the new DataContext is not a date view model, re-syncing against
            // whatever _viewModel still holds.
            InvalidateSelection();
        }

        /// <summary>
        /// On viewmodel selected
        /// </summary>
        private void OnViewModelSelected(object sender, EventArgs e)
        {
            InvalidateSelection();
        }

        /// <summary>
        /// Invalidate the selction
        /// </summary>
        private void InvalidateSelection()
        {
            if (_viewModel == null)
            {
                return;
            }

            // A selected but hidden item matches neither branch and keeps its component flags;
            // only deselection clears them.
            if (_viewModel.IsSelected && IsVisible)
            {

                Keyboard.ClearFocus();

                if (!_viewModel.HasDateComponentSelected)
                {
                    // When the item becomes selected with no component chosen, the month becomes
                    // the default component.
                    _viewModel.IsMonthSelected = true;
                }
            }
            else if(!_viewModel.IsSelected)
            {
                // All three components are cleared together, so no component stays marked after
                // deselection.
                _viewModel.IsMonthSelected = _viewModel.IsDaySelected = _viewModel.IsYearSelected = false;
            }
        }

        /// <summary>
        /// On radiobutton checked
        /// </summary>
        private void OnRadioButtonChecked(object sender, RoutedEventArgs e)
        {
            (sender as FrameworkElement)?.Focus();
        }

        /// <summary>
        /// On radiobutton loaded
        /// </summary>
        private void OnRadioButtonLoaded(object sender, RoutedEventArgs e)
        {
            var element = sender as FrameworkElement;
            if (element != null)
            {
                // The focus handler is attached to each radio button once that button has loaded.
                element.GotKeyboardFocus += OnRadioButtonGotKeyboardFocus;
            }
        }

        /// <summary>
        /// On radiobutton got focus by keyboad
        /// </summary>
        private void OnRadioButtonGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var viewModel = DataContext as DateTimeTraitDataViewModel;
            var element = sender as FrameworkElement;
            if (viewModel == null || element == null)
            {
                return;
            }

            // IsKeyboardFocused is true only for the element itself, not its children; OnSelected
            // is skipped when the view model is already selected.
            if (element.IsKeyboardFocused)
            {
                if (!viewModel.IsSelected)
                {
                    viewModel.OnSelected();
                }
            }
        }
    }
}
