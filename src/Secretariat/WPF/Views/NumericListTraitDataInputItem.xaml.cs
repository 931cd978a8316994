/*
 * Keeps keyboard focus in a list of numeric text boxes in step with the bound trait's IsSelected
 * flag. Each text box registers itself on Loaded, and the control follows the current view model's
 * PropertyChanged so that selecting the trait moves focus to the last visible loaded box. Focusing
 * a box first selects the trait; once the trait is selected, focusing a box marks its matching
 * list value as focused. The control also limits typed input to digits and hides the touch
 * keyboard when a box gets focus.
 */
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Secretariat.Core.ViewModel;

namespace Secretariat.WPF.Views
{
    /// <summary>
    /// Interaction logic for NumericListTraitDataInputItem.xaml
    /// </summary>
    public partial class NumericListTraitDataInputItem : UserControl
    {
        private readonly List<TextBox> _textBoxes = new List<TextBox>();

        public NumericListTraitDataInputItem()
        {
            // This is hooked before InitializeComponent, so a DataContext assigned while the XAML
            // loads is also caught.
            DataContextChanged += OnDataContextChanged;
            InitializeComponent();
            Unloaded += OnUnLoad;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooking the old view model stops it from moving focus in this control after the
            // DataContext is replaced.
            if (e.OldValue is INotifyPropertyChanged oldViewModel)
            {
                oldViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            if (e.NewValue is INotifyPropertyChanged newViewModel)
            {
                newViewModel.PropertyChanged += OnViewModelPropertyChanged;
            }

            FocusIfSelected();
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(FormTraitViewModel.IsSelected)))
            {
                FocusIfSelected();
            }
        }

        private void FocusIfSelected()
        {
            if (DataContext is FormTraitViewModel traitViewModel)
            {
                if (!traitViewModel.IsSelected)
                {
                    return;
                }

                // Only the last visible loaded box is ever given Focus. The loop returns as soon
                // as any box already holds focus. With three boxes where the first is focused, it
                // returns at i = 0 and Focus is never called. With no boxes, or when Focus fails,
                // keyboard focus is cleared.
                List<TextBox> visibleTextBoxes =
                    _textBoxes.Where(t => t.IsVisible && t.IsLoaded).ToList();
                for (int i = 0; i < visibleTextBoxes.Count; i++)
                {
                    TextBox textBox = visibleTextBoxes[i];
                    if (i == visibleTextBoxes.Count - 1)
                    {
                        textBox.Focus();
                    }

                    if (textBox.IsFocused && textBox.IsVisible)
                    {
                        return;
                    }
                }

                Keyboard.ClearFocus();
            }
        }

        private void OnUnLoad(object sender, RoutedEventArgs e)
        {
            // Boxes add themselves again through OnTextBoxLoaded when they load later, so clearing
            // here leaves no stale entries.
            _textBoxes.Clear();
        }

        private void OnTextBoxLoaded(object sender, RoutedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            _textBoxes.Add(textBox);
            textBox.GotKeyboardFocus += OnTextBoxGotFocus;
            // Only read-only boxes with a visible caret get the TextChanged handler, which keeps
            // their caret at the end of the text.
            if (textBox.IsReadOnly && textBox.IsReadOnlyCaretVisible)
            {
                textBox.TextChanged += OnTextChanged;
            }
            //Expansion panels add/remove from the visual tree,
            if (_textBoxes.Count > 1 && DataContext is FormTraitViewModel { IsSelected: true })
            {
                textBox.Focus();
            }
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox && textBox.IsReadOnly && textBox.IsReadOnlyCaretVisible)
            {
                textBox.CaretIndex = textBox.Text.Length;
            }
        }

        private void OnTextBoxGotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (DataContext is FormTraitViewModel traitViewModel)
            {
                // While the trait is unselected, this focus runs only the select command and marks
                // no value as focused.
                if (!traitViewModel.IsSelected)
                {
                    traitViewModel.SelectedCommand.Execute(null);
                    return;
                }

                if (sender is TextBox { DataContext: NumberTraitDataViewModel traitDataViewModel })
                {
                    if (traitViewModel.TraitData is NumberListTraitDataViewModel listTraitData)
                    {
                        // Values are compared by reference, so exactly the value bound to the
                        // focused box gets IsFocused true and every other value gets false.
                        foreach (TraitDataViewModel numberTraitData in listTraitData.Values)
                        {
                            numberTraitData.IsFocused = ReferenceEquals(numberTraitData, traitDataViewModel);
                        }
                    }
                }
            }
        }

        private void StringInput_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Any typed text containing a non-digit is rejected. For example, "7" passes, while
            // "." or "-" are blocked.
            Regex rgx = new Regex("[^0-9]+");
            e.Handled = rgx.IsMatch(e.Text);
        }

        /// <summary>
        /// Hide the custom keyboard when a text box is touched or gets focus
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void OnPreviewKeyboardFocus(object sender, RoutedEventArgs e)
        {
            // A keyboard that is showing is hidden at once. Otherwise, on Mesa2, it is hidden
            // after a 250 ms wait.
            if (MainWindow.Main.TouchKeyboardDecorator.KeyboardShowing)
            {
                MainWindow.Main.TouchKeyboardDecorator.HideKeyboard();
            }
            else if (TouchKeyboardAwareDecorator.IsMesa2)
            {
                //This fixes a visual bug with the Nav Bar on Mesa2, caused by having to hide the keyboard then show it quickly.
                await Task.Delay(250);
                MainWindow.Main.TouchKeyboardDecorator.HideKeyboard();
            }
        }
    }
}
