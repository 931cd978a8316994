/*
 * Keeps a spreadsheet column's raw edit text boxes in step with the focus and selection state of
 * its FormTraitViewModel. When the column becomes selected, the last display value is asked to
 * request focus unless one is already focused. Each loaded text box is tied, through a per-box
 * FocusRequestTarget, to the display value in its DataContext, so focus requests become real
 * keyboard focus on the UI thread. When a box gains focus, IsFocused flags across the parent form
 * are rewritten and the column is selected.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using Mvvm.Core.Notification;
using Secretariat.Core.Model;
using Secretariat.Core.ViewModel;
using Secretariat.WPF;
using MenuItem = Secretariat.Core.ViewModel.MenuItem;

namespace Secretariat.WPF.Views {
    /// <summary>
    ///     Interaction logic for FormTraitSpreadsheetColumn.xaml
    /// </summary>
    public partial class FormTraitSpreadsheetColumn : UserControl {

        /// <summary>
        /// Last FormTraitViewModel seen as DataContext; it is not cleared when the context changes
        /// to another type, so handlers keep using it.
        /// </summary>
        private FormTraitViewModel _vm;

        /// <summary>
        /// Weak keys tie each FocusRequestTarget's lifetime to its TextBox, and give every box one
        /// stable handler instance so the same delegate can be unsubscribed later.
        /// </summary>
        private static readonly ConditionalWeakTable<TextBox, FocusRequestTarget> FocusTargets = new();

        public FormTraitSpreadsheetColumn() {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old view model to the new one, then runs
        /// the focus check unless the trait's display is frozen.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (e.OldValue is INotifyPropertyChanged ovm) {
                ovm.PropertyChanged -= OnViewModelPropertyChanged;
            }

            if (e.NewValue is FormTraitViewModel nvm) {
                nvm.PropertyChanged += OnViewModelPropertyChanged;
                _vm = nvm;
            }
            
            // A null result from GetDisplayFrozen counts as not frozen.
            if (_vm is null || _vm.FormTrait.GetDisplayFrozen() == true) {
                return;
            }

            InvalidateSelected();
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName.Equals(nameof(MenuItem.IsSelected))) {
                InvalidateSelected();
            }
        }

        /// <summary>
        /// Applies only while the column is selected and none of its values is focused; with no
        /// display values nothing happens.
        /// </summary>
        private void InvalidateSelected() {
            if (_vm.IsSelected) {
                if (_vm.TraitData.DisplayValues.All(d => !d.TraitData.IsFocused)) {
                    _vm.TraitData.DisplayValues.LastOrDefault()?.RaiseFocusRequest();
                }
            }
        }

        /// <summary>
        /// Handlers are attached per box at load so later DataContext and visibility changes rebind
        /// it; the current value is bound at once.
        /// </summary>
        private void OnRawEditBoxLoaded(object sender, RoutedEventArgs e) {
            TextBox textBox = (TextBox)sender;
            textBox.DataContextChanged += OnTextBoxDataContextChanged;
            textBox.IsVisibleChanged += OnTextBoxVisibilityChanged;
            textBox.PreviewKeyDown += OnTextKeyDown;
            InvalidateDataContext(textBox);
        }

        private void OnTextKeyDown(object sender, KeyEventArgs e) {
            if (_vm is null) {
                return;
            }

            // Only a read-only, visible, focused box is handled; its display value becomes the
            // column's only focused one.
            if (sender is TextBox tb
                && tb.IsReadOnly
                && tb.IsVisible
                && tb.IsFocused) {
                if (tb.DataContext is TraitDataDisplayValue value && !value.TraitData.IsFocused) {
                    foreach (TraitDataDisplayValue dv in _vm.TraitData.DisplayValues) {
                        dv.TraitData.IsFocused = ReferenceEquals(value, dv);
                    }
                }

                // For Decimal and Number traits, a minus key on decimal data negates it and
                // consumes the key; other numpad-mapped keys are consumed only if the trait data
                // accepts them.
                if (_vm.Trait.DataType is DataType.Decimal or DataType.Number) {
                    if (e.Key is Key.Subtract or Key.OemMinus) {
                        if (tb.DataContext is TraitDataDisplayValue { TraitData: DecimalTraitDataViewModel decimalTraitData }) {
                            decimalTraitData.HandleNegateKey();
                            e.Handled = true;
                            return;
                        }
                    }
                    NumPadKey? key = NumPadView.ToNumPadKey(e);
                    if (key != null) {
                        e.Handled = _vm.TraitData.HandleNumPadKey(key.Value);
                    }
                }
            }
        }

        private void OnTextBoxVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) {
            TextBox textBox = (TextBox)sender;

            if (textBox.IsVisible) {
                // A box that was hidden when focus was requested takes the pending request once it
                // becomes visible.
                if (textBox.DataContext is TraitDataDisplayValue { PendingFocusRequest: true }) {
                    textBox.Focus();
                }
            }
        }

        private void OnTextBoxDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            TextBox textBox = (TextBox)sender;
            InvalidateDataContext(textBox);
        }

        /// <summary>
        /// Tag records which display value the box is subscribed to, so a new DataContext first
        /// unsubscribes the old one; a pending request is served immediately and then cleared.
        /// </summary>
        private void InvalidateDataContext(TextBox textBox) {
            FocusRequestTarget target = FocusTargets.GetValue(textBox, tb => new FocusRequestTarget(tb));
            if (textBox.Tag is TraitDataDisplayValue oldValue) {
                oldValue.FocusRequested -= target.DisplayValueFocusRequested;
            }

            if (textBox.DataContext is TraitDataDisplayValue newValue) {
                textBox.Tag = newValue;
                newValue.FocusRequested += target.DisplayValueFocusRequested;
                if (newValue.PendingFocusRequest) {
                    target.DisplayValueFocusRequested(this, EventArgs.Empty);
                    newValue.PendingFocusRequest = false;
                }
            }
        }

        private sealed class FocusRequestTarget {
            private readonly TextBox _textBox;

            public FocusRequestTarget(TextBox textBox) {
                _textBox = textBox;
            }

            public void DisplayValueFocusRequested(object sender, EventArgs args) {
                TextBox textBox = _textBox;
                // Focus runs later on the UI thread; a read-only box shows its caret only when
                // empty, and if focusing fails keyboard focus is cleared.
                Application.Current.BeginInvokeOnUI(() => {
                    if (textBox.IsReadOnly) {
                        textBox.IsReadOnlyCaretVisible = string.IsNullOrWhiteSpace(textBox.Text);
                    }
                    textBox.Focus();
                    if (!textBox.IsFocused) {
                        Keyboard.ClearFocus();
                    }
                });
            }
        }

        private void OnRawEditKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
            if (sender is TextBox tb) {
                if (tb.DataContext is TraitDataDisplayValue displayItem) {
                    // Ignores events where focus landed somewhere other than this box.
                    if (!Equals(e.NewFocus, tb)) {
                        return;
                    }

                    // Across every trait of the parent form, only the focused box's display value
                    // keeps IsFocused; a trait with no focused value is marked focused only if it
                    // owns that value.
                    foreach (ITraitDataHost formTrait in _vm.Parent.FormTraits) {
                        bool foundFocus = false;
                        foreach (TraitDataDisplayValue dvm in formTrait.TraitData.DisplayValues) {
                            dvm.TraitData.IsFocused = ReferenceEquals(dvm, displayItem);
                            if (dvm.TraitData.IsFocused) {
                                foundFocus = true;
                            }
                        }

                        if (!foundFocus) {
                            formTrait.TraitData.IsFocused = ReferenceEquals(formTrait, displayItem.TraitData.Parent);
                        }
                    }
                }
            }

            // Focusing a box also selects its column.
            if (DataContext is FormTraitViewModel vm && !vm.IsSelected) {
                vm.SelectedCommand.Execute(null);
            }

            if (sender is TextBox tBox) {
                // Leaves the caret at the end of the text with nothing selected.
                tBox.Select(tBox.Text.Length, 0);
            }
        }

        private void OnHeaderClick(object sender, RoutedEventArgs e) {
            if (DataContext is FormTraitViewModel vm && vm.Trait != null) {
                ToastNotification.SendNormal(vm.Trait.Description, vm.Trait.Name);
            }
        }
        
        /// <summary>
        /// Keeps the caret at the end after every text change.
        /// </summary>
        private void TextBoxBase_OnTextChanged(object sender, TextChangedEventArgs e) {
            TextBox textBox = (TextBox)sender;
            textBox.Select(textBox.Text.Length, 0);
        }
    }
}
