/*
 * Tracks which search results a parent list has selected and offers a context menu whose visible
 * entries follow that selection. The constructor subscribes to the parent's ItemsChanged. Each
 * change rewires the per-item IsSelectedChanged handlers, and any selection change clears the
 * cached SelectedItems and recomputes menu visibility. Menu clicks go to delete, edit, view,
 * select-all or report actions. Deletion refuses any record that other form data still references,
 * removes trait data before the record itself, and removes deleted items from the parent only
 * afterwards. Static helpers let other code delete one form data record or open a report with its
 * related form-data traits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using LorroMex.Logging;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class FormDataMultiSelectViewModel : ViewModelBase
    {
        /// <summary>
        /// Cached result of SelectedItems. Null means stale, and the next read rebuilds it.
        /// </summary>
        private ICollection<FormDataSearchResult> _selected;
        /// <summary>
        /// Items that currently carry the IsSelectedChanged handler. They are kept so the handlers
        /// can be detached when the parent's item set is replaced.
        /// </summary>
        private IEnumerable<FormDataSearchResult> _subscribed;

        public ISelectableFormDataProvider Parent { get; }
        public IDataStorage Storage { get; }
        public ILogger Logger { get; }

        public FormDataMultiSelectViewModel(ISelectableFormDataProvider parent, IDataStorage storage, ILogger logger)
        {
            Parent = parent;
            Storage = storage;
            Logger = logger;
            // Per-item selection handlers are attached only inside OnItemsChanged, so they exist
            // once the parent raises this event.
            Parent.ItemsChanged += OnItemsChanged;
            var menus = new List<MenuItem<MenuItems>>
            {
                new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Reports, "report", AppIcon.ReportsSymbol),
                new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Delete, "delete", AppIcon.Trash),
                new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Edit, "edit", AppIcon.Pencil),
                new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.View, "view", AppIcon.ClipBoard),
                new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.SelectAll, "select all", AppIcon.Preferences),
            };

            foreach (var item in menus)
            {
                switch (item.Key)
                {
                    case MenuItems.SelectAll:
                        item.Color = "#FFFFFF";
                        item.RollOverColor = "#C6ED17";
                        item.PressedColor = "#C6ED17";
                        break;
                    case MenuItems.Edit:
                        item.Color = "#FFFFFF";
                        item.RollOverColor = "#EA80FC";
                        item.PressedColor = "#EA80FC";
                        break;
                    case MenuItems.Delete:
                        item.Color = "#FFFFFF";
                        item.RollOverColor = "#89E1FF";
                        item.PressedColor = "#89E1FF";
                        break;
                    case MenuItems.Reports:
                        item.Color = "#FFFFFF";
                        item.RollOverColor = "#FFE139";
                        item.PressedColor = "#FFE139";
                        break;
                    case MenuItems.View:
                        item.Color = "#FFFFFF";
                        item.RollOverColor = "#62FAB1";
                        item.PressedColor = "#62FAB1";
                        break;
                }
            }
            // InvalidateSelected finds the Edit, View and Reports entries with First, so those
            // entries must stay in this list or that lookup throws InvalidOperationException.
            SelectedMenuItems = menus;
        }
        private void OnItemsChanged(object sender, EventArgs e)
        {
            // Detaching from the previous set first stops removed items from calling back and
            // keeps surviving items from getting a second handler.
            if (_subscribed != null)
            {
                foreach (var item in _subscribed)
                {
                    item.IsSelectedChanged -= OnItemSelectedChanged;
                }
            }
            if (Parent.Items != null)
            {
                // ToArray runs the Select immediately. Attaching the handler is a side effect of
                // the lambda, so without it no handler would be attached now, and every later
                // enumeration would attach another one.
                _subscribed = Parent.Items.Select(i =>
                {
                    i.IsSelectedChanged += OnItemSelectedChanged;
                    return i;
                }).ToArray();
            }
            else
            {
                _subscribed = null;
            }

            InvalidateSelected();
        }

        private void OnItemSelectedChanged(object sender, EventArgs e)
        {
            InvalidateSelected();
        }

        private void InvalidateSelected()
        {
            // The cache is cleared before the notifications so bindings that read SelectedItems
            // get a freshly filtered list.
            _selected = null;
            RaisePropertyChanged(nameof(SelectedItems));
            RaisePropertyChanged(nameof(HasSelectedItems));
            var editItem = SelectedMenuItems.First(i => i.Key == MenuItems.Edit);
            // Edit and View act on a single record, so both are visible for zero or one selected
            // item and hidden for two or more. When Parent.Items is null, SelectedItems is null
            // and both are hidden. With zero selected they stay visible, but their handlers do
            // nothing because FirstOrDefault returns null.
            SelectedMenuItems.First(i => i.Key == MenuItems.View).IsVisible = 
                editItem.IsVisible = 
                    SelectedItems != null && !(SelectedItems.Count > 1);
            var first = SelectedItems?.FirstOrDefault();
            // Reports is visible only when every selected item shares the first one's FormName.
            // For example, two Inspection items plus one Survey item hide it. With nothing
            // selected, Reports keeps its previous visibility.
            if (first != null)
            {
                SelectedMenuItems.First(i => i.Key == MenuItems.Reports).IsVisible =
                    SelectedItems.All(i => i.FormName == first.FormName);
            }
        }

        /// <summary>
        /// Gets the item(s) currently selected
        /// </summary>
        public ICollection<FormDataSearchResult> SelectedItems
        {
            // Filters Parent.Items by IsSelected on first read and snapshots the result into an
            // array. It returns null when Parent.Items is null.
            get => _selected ??= Parent.Items?.Where(i => i.IsSelected)
                .ToArray();
        }

        /// <summary>
        /// The set of menu items applicable to the current selection
        /// </summary>
        public List<MenuItem<MenuItems>> SelectedMenuItems { get; }

        /// <summary>
        /// The progress message stays up until this method ends, which is after the parent list has
        /// been updated.
        /// </summary>
        private async void DeleteSelected()
        {
            using var p = ProgressMessage.Show();
            // Filled inside Task.Run and read only after the await, so Parent.Remove runs back on
            // the calling context rather than on the worker thread.
            var deleted = new List<FormDataSearchResult>();
            await Task.Run(async () =>
            {
                var failed = new List<(FormDataSearchResult item, ICollection<FormDataSearchResult> related)>();
                // Items are checked and deleted one at a time. A blocked item is recorded in
                // failed and the loop continues with the rest.
                foreach (var item in SelectedItems)
                {
                    if (await DeleteFormData(item, failed))
                    {
                        deleted.Add(item);
                    }
                }

                if (failed.Count > 0)
                {
                    // A single failure gets a specific message. With one related record it names
                    // that record's form and name. With three it reads "3 records relate to this"
                    // followed by the form name. Several failures share one generic message.
                    if (failed.Count == 1)
                    {
                        var related = failed.First().related;
                        string reason;
                        if (related.Count == 1)
                        {
                            reason = "a " + related.First().FormName + " (" + related.First().FormDataName +
                                     ") relates to this " + failed.First().item.FormName;
                        }
                        else
                        {
                            reason = $"{related.Count} records relate to this {failed.First().item.FormName}";
                        }

                        UserNotification.SendWarning(
                            "Cannot delete '" + failed.First().item.FormDataName + "' because " + reason,
                            "Cannot Delete");
                    }
                    else
                    {
                        UserNotification.SendWarning(
                            $"Failed to delete {failed.Count} records because they relate to existing data.  Please delete the related data before deleting this record",
                            "Cannot Delete");
                    }
                }
            });
            foreach (var item in deleted)
            {
                Parent.Remove(item);
            }
            RaisePropertyChanged(nameof(HasSelectedItems));
        }

        /// <summary>
        /// Wraps a bare FormData in a search result. On failure the path below adds exactly one
        /// entry to rel before returning false, so rel.FirstOrDefault holds the records that
        /// blocked the delete. Success returns (true, null).
        /// </summary>
        public static async Task<(bool deleted, ICollection<FormDataSearchResult> relations)> DeleteFormData(
            FormData formData, IDataStorage storage)
        {
            var rel = new List<(FormDataSearchResult item, ICollection<FormDataSearchResult> related)>();
            var deleted = await DeleteFormData(new FormDataSearchResult {FormData = formData, Storage = storage}, rel);
            return deleted ? (true, null) : (false, rel.FirstOrDefault().related);
        }

        /// <summary>
        /// Refuses the delete when SearchFormData finds any related records, optionally reporting
        /// the item and those records through failedToDelete. Otherwise it deletes every trait data
        /// row and then the record.
        /// </summary>
        public static async Task<bool> DeleteFormData(
            FormDataSearchResult item,
            ICollection<(FormDataSearchResult item, ICollection<FormDataSearchResult> related)> failedToDelete = null)
        {
            var storage = item.Storage;
            var logger = storage.Logger;
            var related = await storage.SearchFormData(item.FormData);
            if (related.Count > 0)
            {
                failedToDelete?.Add((item, related));
                logger.Warn($"{item.FormDataName} has {related.Count} related records and cannot be deleted");
                return false;
            }

            logger.Info("Deleting " + item.FormDataName);
            // Trait data goes first so that no trait row is left pointing at a record that has
            // already been deleted.
            var traitData = await storage.GetTraitData(item.FormData);
            logger.Debug($"Deleting {traitData.Count} related trait data records");
            foreach (var trait in traitData)
            {
                await storage.Delete(trait);
            }
            await storage.Delete(item.FormData);
            return true;
        }

        /// <summary>
        /// False when SelectedItems is null or empty.
        /// </summary>
        public bool HasSelectedItems => SelectedItems?.Any() == true;

        private void OnMenuItemSelected(MenuItem<MenuItems> obj)
        {
            switch (obj.Key)
            {
                case MenuItems.Reports:
                    // Started without awaiting, and Logger is handed to DoNotAwait.
                    ShowGenerateReports().DoNotAwait(Logger);
                    break;
                case MenuItems.Delete:
                    string name;
                    // An empty selection leaves the switch without asking for confirmation.
                    if (SelectedItems.Count == 1)
                    {
                        name = SelectedItems.First().FormDataName;
                    }
                    else if (SelectedItems.Count > 1)
                    {
                        name = $"{SelectedItems.Count} records";
                    }
                    else
                    {
                        break;
                    }

                    // DeleteSelected runs only if the user picks the Delete action. Cancel does
                    // nothing.
                    UserNotification.SendWarning(
                        $"Delete {name}?", "Confirm Delete",
                        UserNotificationAction.ForAction(DeleteSelected, "Delete"),
                        UserNotificationAction.NoOp("Cancel"));
                    break;
                case MenuItems.Edit:
                    var first = SelectedItems.FirstOrDefault();
                    if (first != null)
                    {
                        new NewFormDataMessage(first.Form, first.FormData).Show();
                    }

                    break;
                case MenuItems.SelectAll:
                    // Toggles the selection. If any item is unselected, all are selected; if all
                    // are already selected, all are cleared. Each assignment raises
                    // IsSelectedChanged, so InvalidateSelected runs once per changed item.
                    if (Parent.Items.Any(i => !i.IsSelected))
                    {
                        foreach (var item in Parent.Items)
                        {
                            item.IsSelected = true;
                        }
                    }
                    else
                    {
                        foreach (var item in Parent.Items)
                        {
                            item.IsSelected = false;
                        }
                    }

                    break;
                case MenuItems.View:
                    var show = SelectedItems.FirstOrDefault();
                    if (show != null)
                    {
                        new FormDataMessage(show.FormData).Show();
                    }
                    break;
                default:
                    // Any key not handled above throws.
                    throw new ArgumentOutOfRangeException();
            }
        }

        private async Task ShowGenerateReports()
        {
            // Copied into an array so the checks and the report use one fixed set even if the
            // cache is cleared meanwhile.
            var selection = SelectedItems.ToArray();
            var first = selection.FirstOrDefault();
            if (first == null) return;
            // Repeats the same-form rule that drives Reports visibility.
            if (selection.Any(r => r.FormName != first.FormName))
            {
                ToastNotification.SendWarning("Report items must all be of the same form type",
                    "Report Cannot Be Generated");
                return;
            }

            await ShowGenerateReport(first.Form, Storage, selection);
        }

        /// <summary>
        /// Builds the report message. Related trait data is loaded only when exactly one item is
        /// passed. Show is dispatched through BeginInvokeOnUI because callers may resume off the UI
        /// thread.
        /// </summary>
        public static async Task ShowGenerateReport(Form selectedReportType, IDataStorage storage,
            ICollection<FormDataSearchResult> reportItems = null)
        {
            var reportPath = GetReportPath(selectedReportType);

            var reportMsg = new GenerateQuickReportMessage(reportItems, reportPath)
            {
                RelatedData = await GetRelatedData(reportItems),
                ReportType = selectedReportType
            };

            storage.App.BeginInvokeOnUI(() => reportMsg.Show());
        }

        /// <summary>
        /// Reserved forms get paths from IxriVanHelpers; all other forms get the default report.
        /// </summary>
        private static ReportGenerationPath GetReportPath(Form selectedReportType)
        {
            if (!ReservedDatabase.IsReserved(selectedReportType))
            {
                return ReportGenerationPath.CreateDefaultReport(selectedReportType);
            }
            return IxriVanHelpers.GetIxriVanReportPaths(selectedReportType);
        }

        public static async Task<(Trait trait, FormDataSearchResult relatedData)[]> GetRelatedData(ICollection<FormDataSearchResult> reportItems)
        {
            // Null, empty or multi-item collections give a default (null) array instead of related
            // data.
            return reportItems?.Count == 1 ?
                await GetRelatedData(reportItems.First()) :
                default;
        }

        /// <summary>
        /// Walks the record's trait data. Missing Trait objects are loaded by TraitId, and only
        /// FormData-typed traits are kept. A trait matches relatedType by reference, by id or as a
        /// descendant. A null relatedType accepts every form-data trait.
        /// </summary>
        public static async Task<(Trait trait, FormDataSearchResult relatedData)[]> GetRelatedData(FormDataSearchResult formData, Form relatedType = null)
        {
            var storage = formData.Storage;
            var traitData = await formData.GetTraitData();
            var results = new List<(Trait trait, FormDataSearchResult relatedData)>();
            foreach (var td in traitData)
            {
                if (td.Trait == null)
                {
                    td.Trait = await storage.LookupAsync<Trait>(td.TraitId);
                }
                if (td.Trait.DataType != DataType.FormData)
                {
                    continue;
                }

                // Only traits whose view model is a FormDataTraitDataViewModel are considered. The
                // pattern match skips the others.
                if (TraitDataViewModel.Create(td.Trait, td, storage.App) is FormDataTraitDataViewModel vm &&
                    (relatedType == default ||
                     vm.Form == relatedType ||
                     vm.FormId == relatedType.Id ||
                     storage.IsDescendent(vm.Form, relatedType.Id)))
                {
                    await vm.LoadAsync();
                    // A form-data trait with no selected record adds nothing to the results.
                    if (vm.SelectedFormData is { } selected)
                    {
                        results.Add((td.Trait, selected));
                    }
                }
            }

            return results.ToArray();
        }

        /// <summary>
        /// Keys that identify each menu entry in the constructor, in InvalidateSelected and in
        /// OnMenuItemSelected.
        /// </summary>
        public enum MenuItems
        {
            Reports,
            Delete,
            Edit,
            SelectAll,
            View,
        }
    }
}
