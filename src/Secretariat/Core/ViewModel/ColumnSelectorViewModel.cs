using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Newtonsoft.Json.Linq;
using Secretariat.Core.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Secretariat.Core.ViewModel
{
    public class ColumnSelectorViewModel : ScreenViewModel<ColumnSelectorMessage>
    {
        RelayCommand _hideCommand;
        ColumnSelectorMessage _message;
        IList<TraitColumnViewModel> _availableColumns;

        Form[] _previouslySelected;

        public ColumnSelectorViewModel(IDataStorage storage, ILogger logger)
        {
            Storage = storage;
            Logger = logger;
        }

        public override void OnLoad(ColumnSelectorMessage message)
        {
            Message = message;
            if (Host == null)
                Host = message.Host;

            // The columns are built only on the first load. Later loads reuse them until a filter
            // change rebuilds or clears them.
            if (AvailableColumns == null)
                Task.Run(async () => await InvalidateColumns()).DoNotAwait(Logger);
        }

        void OnSearchPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes with the loading of new form data 
            if (e.PropertyName.Equals("SearchResults"))
            {
                InvalidateRowColumnData().DoNotAwait(Logger);
            }
        }
        void OnFilterPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Do no bother updating the columns if the filters are being populated 
            if (Host.LoadingFilter) return;

            // Changes with the loadding of a filter 
            if (e.PropertyName.Equals("AppliedFilters"))
            {
                var forms = Host.FilterOptions.GetFormFilters();

                // If there are no filters clear the columns 
                if (forms == null || forms.Length == 0)
                {
                    // When every form filter is removed, the columns, the remembered forms and the
                    // host's selected columns are all reset together. This means the next filter
                    // always rebuilds the list.
                    AvailableColumns = null;
                    _previouslySelected = null;
                    Host.SelectedColumns = null;
                    return;
                }

                // If the forms are the same as the previously selected ones then keep the selected columns 
                if (_previouslySelected != null && forms.Length == _previouslySelected.Length && forms.All(f => _previouslySelected.Contains(f)))
                    return;

                // The new forms are recorded before the rebuild starts. A second AppliedFilters
                // change with the same forms is then ignored, even while that rebuild is still
                // running.
                _previouslySelected = forms;
                Task.Run(async () => await InvalidateColumns());
            }
        }

        async Task InvalidateColumns()
        {
            List<TraitColumnViewModel> columns = new List<TraitColumnViewModel>();

            Form[] forms = Host.GetFormFilterOptions();
            for (int j = 0; j < forms.Length; j++)
            {
                var traits = (await Storage.GetFormTraits(forms[j])).ToList();
                var hidden = new List<FormTrait>();
                foreach (FormTrait t in traits)
                {
                    if (t.Hidden)
                    {
                        hidden.Add(t);
                        continue;
                    }
                    if (t.Trait == null)
                        t.Trait = await Storage.LookupAsync<Trait>(t.TraitId);

                }
                // Hidden traits are only removed after the loop, because removing them from traits
                // while it is being enumerated would throw. Hidden traits are also never given a
                // Trait lookup.
                traits.RemoveAll(trait => hidden.Contains(trait));
                // Sorting runs per form, so columns keep their form grouping in the order the
                // filter forms are returned, with each form's traits sorted inside that group.
                ReservedFormTrait.SortFormTraits(traits, Storage);
                foreach (var trait in traits)
                    columns.Add(CreateTraitColumnViewModel(trait));
            }

            AvailableColumns = columns;
        }
        TraitColumnViewModel CreateTraitColumnViewModel(FormTrait t)
        {
            var model = new TraitColumnViewModel(t, Storage, Logger, null);
            model.PropertyChanged += OnColumnPropertyChanged;
            return model;
        }
        void OnColumnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Do no bother updating the columns if the filters are being populated 
            if (Host.LoadingFilter) return;
            if (e.PropertyName.Equals("IsSelected") || e.PropertyName.Equals("HasSelectedChildren"))
            {
                InvalidateRowColumnData().DoNotAwait(Logger);
            }
        }

        async Task InvalidateRowColumnData()
        {
            if(AvailableColumns == null)
            {
                Host.SelectedColumns = null;
                return;
            }

            var timer = Stopwatch.StartNew();
            // Load the row data in a seperate task 
            await Task.Run(async () => {

                // Find all the columns that are selected 
                FormDataColumnHeader[] columns =
                    AvailableColumns
                        .Where(c => c.IsSelected || c.HasSelectedChildren)
                        .SelectMany(GetSelectedColumns)
                        .ToArray();

                // SelectedColumns is set before any row is rebuilt, so the host sees the new
                // headers while the row data is still being refilled.
                Host.SelectedColumns = columns;

                int index = 0;
                foreach (FormDataSearchResult r in Host.SearchResults)
                {
                    index++;

                    // RowData is cleared before the new object is assigned, so a row never keeps
                    // headers from an earlier column selection. With no selected columns, every
                    // row ends up with null RowData.
                    r.RowData = null;
                    var rowData = columns.Length > 0 ? new FormDataRowData(r, columns) : null;
                    if (rowData != null)
                    {
                        // Only rows whose running count is below 30 (the first 29) are built
                        // eagerly here. Every other row still gets its FormDataRowData attached,
                        // but without CreateRowAsync being awaited for it.
                        if(index < 30)
                            await rowData.CreateRowAsync();
                        r.RowData = rowData;
                    }
                }

                Logger.Debug($"Loaded row data for {Host.SearchResults.Count} rows in {timer.ElapsedMilliseconds} ms");
            });

        }
        /// <summary>
        /// Finds the selected FormDataColumnsHeaders contained in the given TraitColumnViewModel and all of it's descendants are 
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        IEnumerable<FormDataColumnHeader> GetSelectedColumns(TraitColumnViewModel c)
        {
            var headers = new List<FormDataColumnHeader>();

            if (c.IsSelected)
            {
                if (c.FormTrait.Trait == null)
                {
                    // This is a synchronous wait on an async lookup. The method runs inside the
                    // Task.Run started by InvalidateRowColumnData, so it blocks a pool thread
                    // rather than the caller.
                    c.FormTrait.Trait = Storage.LookupAsync<Trait>(c.FormTrait.TraitId).Result;
                }

                AppIcon? icon = null;

                string color = null;


                // If the trait is form data check if the form data trait has an assigned icon 
                if (c.FormTrait.Trait.DataType == DataType.FormData)
                {
                    string formId = ReservedMetaData.GetFormDataTraitFormId(c.FormTrait);
                    if(!string.IsNullOrWhiteSpace(formId))
                    {
                        var form = Storage.LookupAsync<Form>(formId).Result;
                        icon = ReservedForms.GetIcon(form);
                        color = form.Color;
                    }
                }

                // The icon hierarchy for columns is as follows 
                // 1. Form Trait Icon (applies to form data only)
                // 2. Trait/Form Data Reference Icon 
                // 3. Parent Trait/Form Data Reference Icon 
                if (icon == null)
                    icon = ReservedMetaData.GetIcon(c.FormTrait.MetaData) ?? ReservedMetaData.GetIcon(c.FormTrait.Trait.MetaData);




                var path = c.GetTraitPath();
                if (path != null)
                {
                    if(icon == null)
                    {
                        // The parent's icon and colour are used only when neither the form-data
                        // form, the FormTrait nor the Trait supplied an icon. A colour already
                        // taken from the form is replaced here.
                        icon = path.Last.ParentIcon;
                        color = path.Last.ParentColor;
                    }
                }

                // Columns without a Parent become plain Trait headers, and nested ones become
                // RelatedTrait. The header text is the trait abbreviation, falling back to the
                // FormTrait name when there is none.
                var header = new FormDataColumnHeader(c.Parent == null ? FormDataColumnHeaderType.Trait : FormDataColumnHeaderType.RelatedTrait, 
                    c.FormTrait.Trait,
                    c.FormTrait.Trait.Abbreviation ?? ReservedFormTrait.GetTraitName(c.FormTrait),
                    icon,
                    path
                    );

                if (color != null)
                    header.Color = color;

                headers.Add(header);
            }
            if (c.HasSelectedChildren)
            {
                // The recursion walks only into children that are selected or have selected
                // descendants. A child's headers follow its parent's header, giving a depth-first
                // order.
                foreach (var ch in c.Children.Where(ch => ch.IsSelected || ch.HasSelectedChildren))
                    headers.AddRange(GetSelectedColumns(ch));
            }
            return headers;
        }





        public IDataStorage Storage { get; }
        public ILogger Logger { get; }

        public ColumnSelectorMessage Message
        {
            get => _message;
            set { Set(ref _message, value); }
        }

        public SearchViewModel Host
        {
            get => _host;
            set
            {
                if(_host != null)
                {
                    _host.FilterOptions.PropertyChanged -= OnFilterPropertyChanged;
                    _host.PropertyChanged -= OnSearchPropertyChanged;
                }

                _host = value;

                // The new host's FilterOptions are dereferenced without a check, so Host must
                // never be assigned null. The previous host is unsubscribed first so that its
                // events stop reaching this screen.
                value.FilterOptions.PropertyChanged += OnFilterPropertyChanged;
                value.PropertyChanged += OnSearchPropertyChanged;
            }
        }
        public RelayCommand HideCommand => _hideCommand ?? (_hideCommand = new RelayCommand(Hide));

        public IList<TraitColumnViewModel> AvailableColumns
        {
            get => _availableColumns;
            set { Set(ref _availableColumns, value); }
        }

        private SearchViewModel _host;

        void Hide()
        {
            Message.Hide();
        }
        /// <summary>
        /// Selects the columns in the list matching the current column selection 
        /// </summary>
        /// <param name="columns"></param>
        /// <returns></returns>
        public async Task LoadColumns((FormDataColumnHeaderType type, string path)[] columns)
        {
            // The list is rebuilt first, so the saved selection is applied to fresh column models
            // and not to the previous ones.
            await InvalidateColumns();

            if(AvailableColumns == null || AvailableColumns.Count == 0)
            {
                if(columns.Length > 0)
                    Logger.Warn($"No columns found");
                return;
            }

            // Clear the current selection 
            foreach (var c in AvailableColumns)
                c.IsSelected = false;

            // Re-apply the column selection 
            foreach (var column in columns)
            {
                // Handle specific column selection 
                // First try and select the current column listed in the query 
                var traitColumn = AvailableColumns?.FirstOrDefault(c => c.FormTrait.TraitId == column.path);
                if(traitColumn != null)
                {
                    traitColumn.IsSelected = true;
                }
                else
                {
                    // Special handling for related traits 
                    if (column.type == FormDataColumnHeaderType.RelatedTrait)
                    {
                        // Attempt to find the right column 
                        // Traits are listed as a path to the related data in the following example "atlas.living.image" 
                        // The first component is the root trait, the final component is the target column 
                        // Multiple columns in the middle are handled by nested traits and are not supported yet 
                        var traitPath = FormDataColumnPath.GetTraitIdsFromPathString(column.path);
                        // For example, with "atlas.living.image" the parent is looked up by the
                        // first id, and the child by the second id among the parent's children.
                        var parentColumn = AvailableColumns?.FirstOrDefault(c => c.FormTrait.TraitId == traitPath[0]);

                        // If the parent cannot be found log it and continue 
                        if (parentColumn == null)
                        {
                            Logger.Warn($"Failed to find the related trait with path: {column.path}");
                            continue;
                        }

                        // Try and find the child column 
                        if (traitPath.Length > 1)
                        {
                            // Make sure the child columns are realized 
                            await parentColumn.InvalidateChildren();

                            var childColumn = parentColumn.Children.FirstOrDefault(c => c.FormTrait.TraitId == traitPath[1]);
                            if(childColumn == null)
                            {
                                Logger.Warn($"Failed to find the next related trait with ID: {traitPath[1]}");
                                continue;
                            }

                            // Paths nested deeper than 2 are not re-selected 
                            if(traitPath.Length > 2)
                            {
                                Logger.Error($"Re-loadining columns that have nesting more than 2 dimensions is not supported");
                                continue;
                            }

                            childColumn.IsSelected = true;
                            // The child is selected without expanding its parent's list.
                            childColumn.ShowChildren = false;

                            continue;
                        }

                        // A RelatedTrait path with a single component that is not a top-level
                        // column ends up here.
                        Logger.Warn($"Failed to find the related trait with path: {column.path}");

                    }
                    else
                    {
                        Logger.Warn($"Failed to select column '{column.path}'");
                    }
                }

            }
        }
    }
}
