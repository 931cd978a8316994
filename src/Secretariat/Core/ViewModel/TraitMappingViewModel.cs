/*
 * Maps one form trait to one or more import columns, each held as a ColumnMappingViewModel. Each
 * added mapping is offered the previous mapping's list minus the column chosen there, with "[ not
 * mapped ]" kept first, and the earlier mapping is disabled. Picking "[ not mapped ]" removes that
 * mapping, or clears the only one and excludes the trait. Every change to a mapping re-raises
 * HasMappings, CanRemove and the command states on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Mvvm.Core.Notification;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Mvvm.Core;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
	public class TraitMappingViewModel : ViewModelBase
	{
		private bool _includeInImport = true;
		private RelayCommand _addMappingsCommand;
		private RelayCommand _removeMappingCommand;

		public TraitMappingViewModel(IList<string> availableColumns, FormTrait formTrait, bool required, IApplication app)
		{
			FormTrait = formTrait;
			Required = required;
			App = app;
			TraitName = ReservedFormTrait.GetTraitName(formTrait);
			// Required must already be set here, since creating the first mapping reads it and can
			// set IncludeInImport, so an optional trait starts excluded.
			ColumnMappings = new ObservableCollection<ColumnMappingViewModel>
			{
				CreateColumnMappingViewModel(availableColumns, formTrait)
			};

			AvailableColumns = availableColumns.ToList();
		}

		public FormTrait FormTrait { get; }
		public bool Required { get; }
		public IApplication App { get; }

		public string TraitName { get; }

		public bool IncludeInImport
		{
			get => _includeInImport;
			set
			{
				// Set returns true only on a real change; the warning does not undo the exclusion
				// until its OK action sets the flag back.
				if (Set(ref _includeInImport, value) && Required && !IncludeInImport)
				{
					UserNotification.SendWarning(string.Format("{0} is required and must be included in import", TraitName), "Field Is Required",
						UserNotificationAction.ForAction(() => { IncludeInImport = true; }, "OK"));
				}
			}
		}

		public ObservableCollection<ColumnMappingViewModel> ColumnMappings { get; }

		public static string NotMapped { get; } = "[ not mapped ]";

		public bool HasMappings
		{
			get
			{
				// Only the first mapping decides this.
				var mapping = ColumnMappings.FirstOrDefault();
				if (mapping?.SelectedColumn != null) return true;

				return false;
			}
		}

		public ICommand AddMappingCommand => _addMappingsCommand ?? (_addMappingsCommand = new RelayCommand(AddMapping, CanAddMapping));

		public ICommand RemoveMappingCommand => _removeMappingCommand ?? (_removeMappingCommand = new RelayCommand(RemoveMapping, CanRemoveMapping));

		public bool CanRemove => CanRemoveMapping();

		public IReadOnlyCollection<string> AvailableColumns { get; }
		private bool CanRemoveMapping()
		{
			if (ColumnMappings.Count > 1) return true;

			return false;
		}

		private void RemoveMapping()
		{
			if (CanRemoveMapping()) RemoveColumnMapping(ColumnMappings.Last());
		}

		[SuppressMessage("ReSharper", "PossibleUnintendedReferenceComparison")]
		private ColumnMappingViewModel CreateColumnMappingViewModel(IList<string> availableColumns, FormTrait formTrait)
		{
			availableColumns = availableColumns.ToList();

			// The list was copied first, so the caller's list is untouched; a list already holding
			// only "[ not mapped ]" leaves nothing to map, so null is returned.
			if (!availableColumns.Contains(NotMapped)) availableColumns.Insert(0, NotMapped);
			else if (availableColumns.Count <= 1) return null;

			var column = new ColumnMappingViewModel(availableColumns);
			if (formTrait != null && column.SelectedColumn == null && !Required) IncludeInImport = false;

			column.PropertyChanged += OnPropertyChanged;

			return column;
		}

		private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var vm = (ColumnMappingViewModel)sender;
			// Runs for any property change, IsEnabled included; clearing SelectedColumn in
			// RemoveColumnMapping re-enters here but matches neither branch.
			if (vm.SelectedColumn == NotMapped)
			{
				RemoveColumnMapping(vm);
			}
			else if (ColumnMappings.Count == 1 && !string.IsNullOrEmpty(vm.SelectedColumn))
			{
				IncludeInImport = true;
			}

			Invalidate();
		}

		private void Invalidate()
		{
			App.BeginInvokeOnUI(() =>
			{
				RaisePropertyChanged(() => HasMappings);
				_addMappingsCommand?.RaiseCanExecuteChanged();
				_removeMappingCommand?.RaiseCanExecuteChanged();
				RaisePropertyChanged(() => CanRemove);
			});
		}
		private void RemoveColumnMapping(ColumnMappingViewModel vm)
		{
			if (ColumnMappings.Count > 1)
			{
				ColumnMappings.Remove(vm);
				// The new last mapping becomes editable again.
				ColumnMappings.Last().IsEnabled = true;
			}
			else
			{
				IncludeInImport = false;
				vm.SelectedColumn = null;
			}
		}
		public bool CanAddMapping()
		{
			if (ColumnMappings.Count == 0) return true;

			if (ColumnMappings.LastOrDefault()?.SelectedColumn != null)
			{
				// A count of 2 means only "[ not mapped ]" and the chosen column are left, so nothing
				// more can be mapped.
				if (ColumnMappings.LastOrDefault()?.AvailableColumns?.Count <= 2) return false;

				return true;
			}

			return false;
		}
		public ColumnMappingViewModel AddMapping(string column)
		{
			if (!CanAddMapping()) return null;
			if (column != null && !AvailableColumns.Contains(column)) return null;

			var vm = ColumnMappings.Last();
			vm.IsEnabled = false;

			// remove this from the list
			var available = vm.AvailableColumns.ToList();
			// Drops the chosen column so the next mapping cannot repeat it: ["[ not mapped
			// ]","A","B"] with A chosen gives ["[ not mapped ]","B"].
			available.Remove(vm.SelectedColumn);
			if (available.Count > 0)
			{
				var newVm = CreateColumnMappingViewModel(available, null);

				if (newVm != null)
				{
					ColumnMappings.Add(newVm);
					IncludeInImport = true;
					Invalidate();
					// Selected after adding, so the change handler sees more than one mapping and
					// leaves IncludeInImport as set above.
					if (column != null) newVm.SelectedColumn = column;
					return newVm;
				}
			}

			return null;
		}
		private void AddMapping() => AddMapping(null);

		public IEnumerable<(FormTrait trait, string column)> GetMappings()
		{
			var results = new List<(FormTrait trait, string column)>();
			foreach (var columnMapping in ColumnMappings)
			{
				// Skips empty selections and "[ not mapped ]", so each pair names a real column.
				if (!string.IsNullOrEmpty(columnMapping.SelectedColumn) && columnMapping.SelectedColumn != NotMapped)
					results.Add((FormTrait, columnMapping.SelectedColumn));
			}
			return results;
		}
	}
}
