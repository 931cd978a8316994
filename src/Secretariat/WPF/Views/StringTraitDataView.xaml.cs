/*
 * Keeps a text input's keyboard focus in step with the selection state of a TraitDataViewModel,
 * both ways. When the model reports selection, the box is focused. When the box gains keyboard
 * focus, the model is told it is selected. The Selected subscription follows each new DataContext.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Mvvm.Core;
using Secretariat.Core.ViewModel;
using TextBox = System.Windows.Controls.TextBox;

namespace Secretariat.WPF.Views
{
    public partial class StringTraitDataView : IView
    {
        #region FIELDS
        private TraitDataViewModel _vm;
        #endregion FIELDS

        #region INTERFACE IMPLEMENTATIONS
        object IView.DataContext
        {
            get { return DataContext; }
            set { DataContext = value; }
        }
        #endregion INTERFACE IMPLEMENTATIONS

        #region <<STRUCTORS>>
        public StringTraitDataView()
        {
            // Subscribed before InitializeComponent so a DataContext assigned while the XAML loads
            // still reaches OnDataContextChange.
            DataContextChanged += OnDataContextChange;
            InitializeComponent();

            StringInput.GotFocus += OnTextBoxGotFocus;
            StringInput.PreviewKeyDown += OnTextBoxKeyDown;
        }
        #endregion <<STRUCTORS>>

        #region METHODS
        private void OnTextBoxKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
        }

        private void OnTextBoxGotFocus(object sender, RoutedEventArgs e)
        {
            // Only real keyboard focus counts, and models already selected are skipped so
            // OnSelected is not raised again for the same selection.
            if (StringInput.IsKeyboardFocused && _vm != null && !_vm.IsSelected)
                _vm.OnSelected();
        }

        private void OnDataContextChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaches from the previous model first so its Selected events stop moving focus to
            // this box.
            if (_vm != null)
                _vm.Selected -= OnSelected;
            if (e.NewValue is TraitDataViewModel vm)
            {
                _vm = vm;
                _vm.Selected += OnSelected;
                FocusIfSelected();
            }
        }

        private void OnSelected(object sender, EventArgs e) { FocusIfSelected(); }
        private void FocusIfSelected() { if (_vm.IsSelected) StringInput.Focus(); }

        private void OnStringTextBoxLoaded(object sender, RoutedEventArgs e) { }
        /// <summary>
        /// Puts the caret after the last character, e.g. Text "abc" gives CaretIndex 3; empty text
        /// leaves the caret alone.
        /// </summary>
        private void Focus(TextBox t)
        {
            t.Focus();
            if (!string.IsNullOrEmpty(t.Text))
                t.CaretIndex = t.Text.Length;
        }

        private void OnStringTextBoxDataChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A hidden box is left untouched; a visible one is focused and waits for its next text
            // change.
            if (sender is TextBox t)
                if (t.IsVisible) {
                    Focus(t);
                    t.TextChanged += OnTextChanged;
                }
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox t = (TextBox)sender;
            // Removes itself so only the first text change after the data change moves the caret
            // to the end.
            t.TextChanged -= OnTextChanged;
            if (!string.IsNullOrEmpty(t.Text))
                t.CaretIndex = t.Text.Length;
        }
        #endregion METHODS
    }
}
