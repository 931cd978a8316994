/*
 * Holds one column choice for a trait (the columns offered, the selected one, and whether it can
 * still be edited), raising change notifications through Set.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight;

namespace Secretariat.Core.ViewModel
{
	public class ColumnMappingViewModel : ViewModelBase
	{
		private ICollection<string> _availableColumns;
		private string _selectedColumn;
		/// <summary>
		/// Starts true; TraitMappingViewModel disables a choice once another mapping follows it.
		/// </summary>
		private bool _isEnabled = true;

		public ColumnMappingViewModel(ICollection<string> availableColumns)
		{
			AvailableColumns = availableColumns;
		}

		public ICollection<string> AvailableColumns
		{
			get { return _availableColumns; }
			set { Set(ref _availableColumns, value); }
		}

		public string SelectedColumn
		{
			get { return _selectedColumn; }
			set { Set(ref _selectedColumn, value); }
		}

		public bool IsEnabled
		{
			get { return _isEnabled; }
			set { Set(ref _isEnabled, value); }
		}
	}
}
