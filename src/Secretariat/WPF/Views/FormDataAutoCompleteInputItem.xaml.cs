/*
 * An autocomplete form field that watches its view model's IsSelected through
 * INotifyPropertyChanged. When a FormTraitViewModel is selected and the control is visible, it
 * focuses the SearchText box if that box is shown, or else opens the AutoCompleteComboBox
 * drop-down. Keyboard focus selects the view model through its SelectedCommand, and typing or a
 * drop-down click opens the list or sends focus to the search box.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Secretariat.Core.ViewModel;


namespace Secretariat.WPF.Views
{
	/// <summary>
	/// Interaction logic for FormDataAutoCompleteInputItem.xaml
	/// </summary>
	public partial class FormDataAutoCompleteInputItem
	{
		/// <summary>
		/// Init the UI
		/// </summary>
		public FormDataAutoCompleteInputItem()
		{
			InitializeComponent();

			DataContextChanged += OnDataContextChanged;
			AutoCompleteComboBox.DropDownClosed += OnDropDownClosed;
		}

		private void OnDropDownClosed(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Bind viewmodel
		/// </summary>
		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Detaching through INotifyPropertyChanged covers any old DataContext, not only form
			// view models.
			var isSelectedPropertyHost = e.OldValue as INotifyPropertyChanged;
			if (isSelectedPropertyHost != null)
			{
				isSelectedPropertyHost.PropertyChanged -= OnViewModelPropertyChanged;
			}

			isSelectedPropertyHost = e.NewValue as INotifyPropertyChanged;
			if (isSelectedPropertyHost != null)
			{
				isSelectedPropertyHost.PropertyChanged += OnViewModelPropertyChanged;
			}

			// Re-evaluates at once because the new view model may already be selected.
			InvalidateSelected();
		}

		/// <summary>
		/// On property changed
		/// </summary>
		private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName.Equals("IsSelected"))
			{
				InvalidateSelected();
			}
		}

		/// <summary>
		/// Invalidate the selection
		/// </summary>
		private void InvalidateSelected()
		{
			if (!(DataContext is FormTraitViewModel viewModel))
			{
				return;
			}

			if (!viewModel.IsSelected)
			{
				return;
			}

			if (!IsVisible)
			{
				return;
			}

			// The search box takes precedence: when it is visible it gets focus and the drop-down
			// is left as it is.
			if (SearchText.IsVisible)
			{
				SearchText.Focus();
				return;
			}

			// Skips a list that is already open and a combo box that is hidden.
			if(AutoCompleteComboBox.IsDropDownOpen || !AutoCompleteComboBox.IsVisible)
			{
				return;
			}

			AutoCompleteComboBox.IsDropDownOpen = true;
		}

		/// <summary>
		/// On auto complete box loaded
		/// </summary>
		private void OnAutoCompleteBoxLoaded(object sender, RoutedEventArgs e)
		{}

		private void OnComboBoxGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (sender is ComboBox)
			{

				// With the search box visible but unfocused, focus moves there; otherwise the item
				// is selected and keyboard focus is released.
				if (!SearchText.IsFocused && SearchText.IsVisible)
				{
					SearchText.Focus();
				}
				else
				{
					Select();

					Keyboard.ClearFocus();
				}

				// Marking the event handled stops the combo box's focus event from routing
				// further.
				e.Handled = true;
			}
			else
			{
				InvalidatePlaceHolderText();

				Select();

				// Focus from any other source selects the item, then gives the search box focus if
				// the list is closed and the combo box visible.
				if (!AutoCompleteComboBox.IsDropDownOpen && AutoCompleteComboBox.IsVisible)
				{
					SearchText.Focus();
				}
			}
		}

		private void Select()
		{
			var viewModel = DataContext as FormTraitViewModel;
			// The command runs only when the item is not yet selected, so repeated focus events do
			// not run it again.
			if (viewModel != null && !viewModel.IsSelected)
			{
				viewModel.SelectedCommand.Execute(null);
			}
		}

		private void OnComboBoxTextInput(object sender, TextCompositionEventArgs e)
		{
			InvalidatePlaceHolderText();

			// Typing into a closed, visible combo box opens its drop-down.
			if (!AutoCompleteComboBox.IsDropDownOpen && AutoCompleteComboBox.IsVisible)
			{
				AutoCompleteComboBox.IsDropDownOpen = true;
			}
		}

		/// <summary>
		/// Invalidate the placeholder text
		/// </summary>
		private void InvalidatePlaceHolderText()
		{
		}

		private void OnDropDownClick(object sender, RoutedEventArgs e)
		{
			// A click first moves focus to a visible search box; the list opens only when the box
			// is already focused or hidden.
			if (SearchText.IsVisible && !SearchText.IsFocused)
			{
				SearchText.Focus();
				return;
			}

			AutoCompleteComboBox.IsDropDownOpen = true;
		}
	}
}
