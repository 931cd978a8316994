/*
 * Turns one form-data search into per-form report tables. It also exposes summary data for the
 * filter entry and for each related entry. FetchData adjusts the path's query using the optional
 * (column path, entry) filter, then runs the search. It groups the results by form, giving each
 * form a table whose header comes from CreateFormDataHeader. It builds a row for every result and
 * drops rows that fail the entry filter or the path's date range. The tables are cached in
 * _tables, so ShowFilteredColumn and anything else the build reads take effect only on the first
 * successful fetch; FetchTables runs the same fetch and returns the cached dictionary.
 */
using LorroMex.Logging;
using Secretariat.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Secretariat.Core.ViewModel
{
    /// <summary>
    /// Built for one report and one filter; properties and fetched tables are computed once and
    /// reused.
    /// </summary>
    public class ReportDataGenerator : IReportDataGenerator {

        /// <summary>
        /// The filter pair is a column path plus the entry to match, and either part may be null.
        /// With no related entries passed, params supplies an empty array.
        /// </summary>
        public ReportDataGenerator(ReportGenerationPath path, IDataStorage storage, bool includeDetails, (FormDataColumnPath, FormData) filterColumnValue, params (Trait, FormDataSearchResult)[] additionalData)
        {
            FilterColumnValue = filterColumnValue;
            RelatedData = additionalData;
            IsDetailed = includeDetails;
            Path = path;
            Storage = storage;
        }

        public (FormDataColumnPath, FormData) FilterColumnValue { get;  }
        public ( Trait, FormDataSearchResult)[] RelatedData { get; }

        public ReportGenerationPath Path { get; }

        public ILogger Logger => Storage.Logger;

        private Dictionary<Form, ReportTableData> _tables;
        private string _reportName = null;

        /// <summary>
        /// Until a name is set, every read regenerates the default, and assigning null brings the
        /// default back. For example, an entry named Acme on form Clients yields "Clients Report -
        /// Acme".
        /// </summary>
        public string ReportName { get => _reportName ?? GenerateDefaultReportName(); set => _reportName = value; }

        private string GenerateDefaultReportName()
        {
            if( FilterColumnValue.Item2 != null )
            {
                if( FilterColumnValue.Item2.Form != null )
                {
                    return $"{FilterColumnValue.Item2.Form.Name} Report - {FilterColumnValue.Item2.Name}";
                }
                else
                {
                    return $"{FilterColumnValue.Item2.Name} Report";
                }
            }else
            {
                return Path.ReportName;
            }
        }

        /// <summary>
        /// Uses the filter entry's form colour, then the path's filter form colour, and null if
        /// neither exists.
        /// </summary>
        public string ReportColor => FilterFormData?.Form?.Color ?? Path.FilterForm?.Color;
        public bool IsDetailed { get; }
        public IDataStorage Storage { get; }

        private ReportSummaryData _primaryData = null;
        public IReportSummaryData PrimaryData
        {
            get
            {
                // Only a non-null summary is cached, so with no filter entry this re-evaluates on
                // each read and returns null.
                return _primaryData ?? 
                    ( _primaryData = FilterFormData != null ? new ReportSummaryData(FilterFormData, Storage) : null );
            }
        }

        private ReportSummaryData[] _secondaryData = null;
        public IReportSummaryData[] SecondaryData
        {
            get
            {
                // When RelatedData is null, CreateSecondaryData returns null, so nothing is cached
                // and each read repeats the check.
                return _secondaryData ?? (_secondaryData = CreateSecondaryData() );
            }
        }
        public FormData FilterFormData { get => FilterColumnValue.Item2; }

        private ReportSummaryData[] CreateSecondaryData()
        {
            if (RelatedData == null) return null;
            List<ReportSummaryData> ret = new List<ReportSummaryData>();
            foreach (var a in RelatedData)
            {
                // Each summary is labelled "trait name: entry name" so entries reached through
                // different traits stay distinguishable.
                ret.Add(new ReportSummaryData(a.Item2.FormData, Storage, $"{a.Item1.Name}: {a.Item2.FormDataName}"));
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Returns the dictionary behind FetchData's list, keyed by form, filled in the same single
        /// pass.
        /// </summary>
        internal async Task<Dictionary<Form, ReportTableData>> FetchTables()
        {
            await FetchData();
            return _tables;
        }


        /// <summary>
        /// Fetches data...building various pieces along the way
        /// </summary>

        public async Task<IList<ReportTableData>>  FetchData()
        {
            // already instantiated.
            if (_tables != null)
            {
                // Cached results are returned unchanged, so later changes to ShowFilteredColumn or
                // the path have no effect here.
                return _tables.Values.ToList();
            }

            // create the tables
            var tables = new Dictionary<Form, ReportTableData>();

            // The query is adjusted below, by entry id or by filter form, before the search runs.
            FormDataQuery query = Path.Filter.Query;
            
            bool found = false;
            
            if( FilterColumnValue.Item2 != null )
            {
                // With no column path, or a path of one step, the entry can be matched by id in
                // the query itself. Longer paths fall through to per-row filtering in the loop.
                if( FilterColumnValue.Item1 == null || FilterColumnValue.Item1.Next == null )
                {
                    // we can stop at this point.
                    query.FormDataId = FilterColumnValue.Item2.Id;
                    found = true;
                }
            }
            // With no entry and no form in the query, the report covers the path's filter form.
            else if (query.Forms.Length == 0 && Path.FilterForm != null)
            {
                query.FormFilters = new[] { Path.FilterForm };
            }

            var items = await Storage.SearchFormData(query);
            foreach( var i in items )
            {
                bool isNew = false;
                // create the table if we don't already have one for this
                // set of columns.
                if( !tables.ContainsKey(i.Form))
                {
                    // Built once per form, on that form's first result. When the filtered column
                    // is hidden, its path is passed so CreateFormDataHeader gives that column
                    // weight 0.
                    tables.Add(i.Form, new ReportTableData(i.Form, await CreateFormDataHeader( Path.AllRootFormTraits, Path.Filter.VisibleColumns, i.Form, Storage, ShowFilteredColumn ? null : Path.FilterColumnPath )));
                    isNew = true;
                }

                // retrieve the proper table data
                IList<FormDataColumnHeader> tableHeader = tables[i.Form].TableHeader;

                // create the row.
                ReportRowData row = new ReportRowData(i,tableHeader);
                // The row's cells must exist before the filter and date checks read them.
                await row.CreateRowAsync();

                // The row is attached to the result even if the checks below skip it.
                i.RowData = row;
                
                if( FilterColumnValue.Item1 != null )
                {
                    // The header whose trait path equals the filter's path identifies the cell to
                    // test for this row.
                    var columnHeader = tableHeader.FirstOrDefault(h=>h.Header.Item2 == FilterColumnValue.Item1.TraitPath);
                    if( columnHeader != null )
                    {
                        found = true;
                        // we've got a column which matches our sub-selection, so verify that if we've got a form
                        // that the form is the same one.
                        if( row.GetTraitData(columnHeader) is FormDataTraitData fdt )
                        {
                            // Keeps the row only if the cell references the filter entry's id; a
                            // null filter entry matches only a null value id.
                            if( fdt.ValueId != FilterColumnValue.Item2?.Id )
                            {
                                continue;
                            }
                        }else
                        {
                            Logger.Debug( $"Filtering out result because '{columnHeader.Text}':'{row[columnHeader]}' did not match '{FilterColumnValue.Item2?.Name ?? FilterColumnValue.Item2?.Id}'");
                            continue;   
                        }
                    }
                    else
                    {
                        // Without a matching column, the entry filter cannot apply, so the row
                        // stays in the table.
                        Logger.Debug( $"Failed to find matching column path: {FilterColumnValue.Item1.TraitPath}");
                    }
                }
                else if( isNew && FilterFormData != null )
                {
                    // if we've filtered by a form data and have multiple columns that each point to this form,
                    // we might want to weight the columns so that one of them will sort.
                    // look through the columns to find ones that match the form
                    // if we've got only one, then use that one.
                    if (Path.FilterColumnPath == null)
                    {
                        // Runs once per form, on the first row, and only when no explicit filter
                        // column path exists.
                        var filterColumns = row.GetTraitData().Where(t => MatchesFilterForm(FilterFormData, t)).ToArray();
                        if (filterColumns.Length == 1)
                        {
                            // Exactly one matching column gets weight 0, the same weight
                            // CreateFormDataHeader gives a filter column; with zero or several
                            // matches, no column gets weight 0.
                            filterColumns[0].Item1.Weight = 0;
                        }
                    }
                }

                // determine if we should include this row.
                DateTimeOffset? rowDate = GetRowDate(row, tableHeader);
                // Lifted comparisons with a null rowDate are false, so undated rows are always
                // kept. With StartDate set, a row dated a day earlier is skipped.
                if ( (Path.StartDate != null || Path.EndDate != null) && 
                       ( (rowDate < Path.StartDate && Path.StartDate != null) ||
                         (rowDate > Path.EndDate && Path.EndDate != null))
                    ) continue;

                tables[i.Form].AddRow(row);
            }

            

            // Reached when an entry was given with a multi-step path and no table header matched
            // that path.
            if( !found && FilterColumnValue.Item2 != null  )
            {
                Storage.Logger.Error($"Failed to filter by generation point: {FilterColumnValue.Item1?.TraitPath}");
            }

            // The cache is set only after the whole loop, so calls that overlap an unfinished
            // fetch each run their own search.
            _tables = tables;
            return tables.Values.ToList();
        }

        private bool MatchesFilterForm(FormData filterFormData, (FormDataColumnHeader, TraitData) columnData)
        {
            if (columnData.Item2 is FormDataTraitData fdTraitData && fdTraitData.ValueId == filterFormData.Id) return true;
            return false;
        }

        public bool ShowFilteredColumn { get; set; }

        /// <summary>
        /// Prefers the row's SortDate. Otherwise it parses the first Date-type column, and gets
        /// null if there is no such column or the text does not parse.
        /// </summary>
        private static DateTimeOffset? GetRowDate(FormDataRowData row, IEnumerable<FormDataColumnHeader> tableHeader)
        {
            DateTimeOffset? rowDate = null;
            if (row.SortDate != null)
            {
                // The DateTimeOffset constructor takes the offset from the DateTime's Kind, using
                // the local offset unless the Kind is UTC.
                rowDate = new DateTimeOffset(row.SortDate ?? default(DateTime));
            }
            else
            {
                // look for a date column
                var dateColumn = tableHeader.FirstOrDefault(h => h.Type == FormDataColumnHeaderType.Date);
                if (dateColumn != null && DateTimeOffset.TryParse(row[dateColumn], out var dt))
                {
                    rowDate = dt;
                }
            }
            return rowDate;
        }

        /// <summary>
        /// Creates the form data header on or off the given column information
        /// NOTE: This will NPE if you give it the root form that specifies the default
        ///       form....So....don't do that.
        /// </summary>
        /// <returns>The form data header.</returns>
        /// <param name="columns">Columns.</param>
        public async static Task<List<FormDataColumnHeader>> CreateFormDataHeader(bool includeAllFormTraits, (FormDataColumnHeaderType, string)[] columns, Form rootForm, IDataStorage storage, FormDataColumnPath filterByColumn )
        {
            // Explicit columns come first, in the given order. Root-form traits are appended only
            // when requested or when no columns were given.
            var formTraits = new List<FormDataColumnHeader>();
            // add specified traits
            if (columns != null)
            {
                foreach (var col in columns)
                {
                    var column = await FormDataColumnHeader.CreateFromString(col, storage);
                    if (col.Item1 == FormDataColumnHeaderType.RelatedTrait && filterByColumn != null && filterByColumn.TraitPath == col.Item2)
                    {
                        // A related-trait column whose path equals the filter column path gets
                        // weight 0.
                        column.Weight = 0;
                    }
                    formTraits.Add(column);
                }
            }

            // add traits on the root form, if we haven't specified any traits, or we are 
            // told we want all traits.
            if ( includeAllFormTraits || formTraits.Count == 0)
            { 
                var form_traits = (await storage.GetFormTraits(rootForm.Id)).ToList();
                // Sorting before the loop fixes the order in which the form's traits are appended.
                ReservedFormTrait.SortFormTraits(form_traits, storage);
                foreach (var form_trait in form_traits)
                {
                    // Hidden traits never become columns.
                    if (form_trait.Hidden) continue;
                    
                    // Skips traits already added as explicit columns, matched by key id against
                    // trait id.
                    if( formTraits.FirstOrDefault(f=>f.Key?.Id == form_trait.TraitId) == null ) 
                    {
                        if( form_trait.Trait == null )
                        {
                            // Loads the trait when it is not populated, before the column is built
                            // from it.
                            form_trait.Trait = await storage.LookupAsync<Trait>(form_trait.TraitId);
                        }
                        var column = await FormDataColumnHeader.FromFormTrait(form_trait,storage);
                        if( filterByColumn != null )
                        {
                            // Compares against the column's trait path, or the trait id when the
                            // column has no path.
                            if(filterByColumn.TraitPath == ( column.Path?.TraitPath ?? form_trait.TraitId))
                            {
                                column.Weight = 0;
                            }
                        }
                        formTraits.Add(column);
                    }
                }
            }
            return formTraits;
        }
    }
}
