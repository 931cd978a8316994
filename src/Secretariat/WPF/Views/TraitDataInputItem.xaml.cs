/*
 * Code-behind for one trait input row: it keeps keyboard focus on the RawEditBox text box while
 * the row's FormTraitViewModel is selected, and routes key presses from that box. It re-checks
 * focus when the row is loaded, when its view model changes, when that view model raises a change
 * to IsSelected, and when the box's visibility changes. Handlers attached to the box in Loaded are
 * removed again in Unloaded, so each load cycle attaches them once. Getting focus selects the
 * trait through its command and, for traits that block direct editing, broadcasts the focus event
 * through the MvvmLight messenger.
 */
using GalaSoft.MvvmLight.Messaging;
using Secretariat.Core.ViewModel;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Secretariat.WPF.Views
{
    public partial class TraitDataInputItem : UserControl
    {
        public TraitDataInputItem()
        {
            InitializeComponent();
            // Subscribed here rather than in Loaded so that a view model assigned before loading
            // is still hooked up.
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Loaded can fire again after Unloaded, which is why the handlers below are paired with
        /// removals in OnTextBoxUnloaded instead of being attached once in the constructor.
        /// </summary>
        private void OnRawEditBoxLoaded(object sender, RoutedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            if (textBox.DataContext is FormTraitViewModel formTrait && formTrait.IsSelected)
                    textBox.Focus();

            textBox.PreviewKeyDown += OnRawEditKeyDown;
            textBox.Unloaded += OnTextBoxUnloaded;
            textBox.IsVisibleChanged += OnEditBoxVisibilityContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooking the old view model means a replaced trait can no longer move focus into
            // this row.
            if (e.OldValue is INotifyPropertyChanged oldObservable)
                oldObservable.PropertyChanged -= OnViewModelPropertyChanged;
            if (e.NewValue is INotifyPropertyChanged newObservable)
                newObservable.PropertyChanged += OnViewModelPropertyChanged;

            FocusIfSelected();
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any other property change is ignored, so focus moves only when selection changes.
            if (e.PropertyName.Equals(nameof(FormTraitViewModel.IsSelected)))
                    FocusIfSelected();
        }

        private void OnEditBoxVisibilityContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focus cannot go to an element that is not visible, so the check is repeated once the
            // box becomes visible.
            FocusIfSelected();
        }

        private void FocusIfSelected()
        {
            if (RawEditBox.DataContext is FormTraitViewModel formTrait && formTrait.IsSelected)
                RawEditBox.Focus();
        }

        private void OnTextBoxUnloaded(object sender, RoutedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            textBox.PreviewKeyDown -= OnRawEditKeyDown;
            textBox.Unloaded -= OnTextBoxUnloaded;
            textBox.DataContextChanged -= OnEditBoxVisibilityContextChanged;
            textBox.IsVisibleChanged -= OnEditBoxVisibilityContextChanged;
        }

        private void OnRawEditKeyDown(object sender, KeyEventArgs e)
        {
            if (DataContext is FormTraitViewModel trait)
            {
                // A key that is not a number-pad key gives null, matches no case, and is left for
                // normal handling.
                NumPadKey? numPadKey = NumPadView.ToNumPadKey(e);
                switch (numPadKey)
                {
                    case NumPadKey.Add:
                    case NumPadKey.Remove:
                        // Add and Remove return without setting Handled, so they keep routing to
                        // other handlers.
                        return;
                    case NumPadKey.Prev:
                    case NumPadKey.Next:
                        if (sender is TextBox textBox && textBox.IsReadOnly)
                            e.Handled = trait.TraitData.HandleNumPadKey(numPadKey.Value);
                        break;
                }
            }

        }

        private void OnRawEditKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is FrameworkElement frameworkElement)
            {
                if (frameworkElement.DataContext is FormTraitViewModel formTrait)
                {
                    if (!formTrait.IsSelected)
                        formTrait.SelectedCommand.Execute(null);
                    if (formTrait.TraitData.PreventDirectEdit)
                        Messenger.Default.Send(e);
                }
            }
        }

        private void OnTextChange(object sender, TextChangedEventArgs e)
        {
            if (RawEditBox.IsReadOnly)
                RawEditBox.CaretIndex = RawEditBox.Text.Length;
        }
    }
}
