/*
 * Builds the display row for one form-data search result: one text value per column header, plus
 * the trait data behind each trait or date column and a sort date. CreateRowAsync starts one
 * shared LoadRowAsync task under a lock. That task fetches the result's trait data once, walks
 * Headers in order to produce the values, then caches the finished list. CreateRow returns that
 * cache or blocks on the same async path. Rows compare equal by the result's FormDataId alone, and
 * the indexer maps a header to its position in Row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorroMex.Logging;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class FormDataRowData : RowDataViewModel<FormDataSearchResult>, IEquatable<FormDataRowData>
    {
        /// <summary>
        /// Sole identity key: Equals and GetHashCode use nothing else.
        /// </summary>
        private readonly string             _examId;

        private List<string>  _examRowValues;
        /// <summary>
        /// Shared in-flight load, so concurrent callers await the same work instead of loading the
        /// row twice.
        /// </summary>
        private Task<List<string>> _rowLoad;
        private readonly object _rowLoadLock = new object();
        /// <summary>
        /// Filled during loading and keyed by header. Entries may hold null when a column has no
        /// data. User and FormDataName columns, and Date columns without a key, get no entry.
        /// </summary>
        private readonly Dictionary<FormDataColumnHeader, TraitData> _traitData = new Dictionary<FormDataColumnHeader, TraitData>();

        public FormDataRowData(FormDataSearchResult result, IList<FormDataColumnHeader> headers) 
            : base(result, headers.Select(GetDisplayName).ToArray())
        {
            Headers = headers;

            _examId = result.FormDataId;
        }

        private static string GetDisplayName(FormDataColumnHeader header)
        {
            switch (header.Type)
            {
                case FormDataColumnHeaderType.Trait:
                    return header.Text;

                case FormDataColumnHeaderType.Date:
                    return header.Text;

                case FormDataColumnHeaderType.RelatedTrait:
                    // Puts the trait's abbreviation, or its name when the abbreviation is null, on
                    // a line above the header text. For example, abbreviation "BP" and text
                    // "Value" give "BP", a newline, then "Value".
                    return (header.Path.Trait.Abbreviation ?? header.Path.Trait.Name) + Environment.NewLine + header.Text;

                case FormDataColumnHeaderType.User:
                    return header.Text;

                case FormDataColumnHeaderType.FormDataName:
                    return header.Text;

                default:
                    // An unrecognized header type makes the constructor throw.
                    throw new ArgumentOutOfRangeException();
            }
        }


        public void UpdateHeader(IList<FormDataColumnHeader> tableHeader)
        {
            Headers = tableHeader;

            // Passes each header's plain Text to the base, without the trait prefix that
            // GetDisplayName adds for related traits.
            InvalidateHeader(tableHeader.Select(h => h.Text).ToArray());
        }

        public TraitData GetTraitData(string header)
        {
            // Matches the first header with equal Text. When nothing matches, null is passed on
            // and the overload returns null.
            return GetTraitData(Headers.FirstOrDefault(h => h.Text == header));
        }

        public TraitData GetTraitData(FormDataColumnHeader header)
        {
            // Null means either no entry (for example, before the row is loaded) or a stored null
            // value.
            if (header == null || !_traitData.ContainsKey(header))
                return null;

            return _traitData[header];
        }

        public IEnumerable<(FormDataColumnHeader Header, TraitData Data)> GetTraitData()
        {
            // Yields only the headers recorded so far, so it is empty until a load has run.
            return _traitData.Select(kv => (kv.Key, kv.Value));
        }

        public ILogger Logger => Result.Storage.Logger;

        public IList<FormDataColumnHeader> Headers { get; private set; }

        public bool Equals(FormDataRowData other)
        {
            if ((object)other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Two rows with the same id are equal even if their headers differ. This stays
            // consistent with GetHashCode, which hashes the same id and returns 0 for null.
            return string.Equals(_examId, other._examId);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((FormDataRowData)obj);
        }

        public override int GetHashCode()
        {
            if (_examId == null)
            {
                return 0;
            }
            return _examId.GetHashCode();
        }

        public static bool operator ==(FormDataRowData left, FormDataRowData right)
        {
            // The static object.Equals handles null on either side before calling the overridden
            // Equals.
            return Equals(left, right);
        }

        public static bool operator !=(FormDataRowData left, FormDataRowData right)
        {
            return !Equals(left, right);
        }

        protected override List<string> CreateRow()
        {
            if (_examRowValues != null)
                return _examRowValues;

            // Runs the async load on the thread pool and blocks on Result. A failure surfaces as
            // an AggregateException.
            return Task.Run(async () =>
            {
                Logger.Warn("Loading row psuedo-synchronously.  CreateRowAsync() should be called prior so load can happen async");
                return await CreateRowAsync();
            }).Result;
        }

        public DateTime?  SortDate { get; private set; }


        public bool IsRowLoaded => _examRowValues != null;

        /// <summary>
        /// Adds the Values(including TraitData values as well as User &amp; FormData Name) to the RowValues collection
        /// </summary>
        public virtual async Task<List<string>> CreateRowAsync()
        {
            if (_examRowValues != null)
                return _examRowValues;

            // Without headers there is nothing to load, so no task is started.
            if (Headers == null)
                return null;

            Task<List<string>> load;
            lock (_rowLoadLock)
            {
                // A running or completed task is reused. A faulted one is replaced, so the next
                // caller retries the load.
                if (_rowLoad == null || _rowLoad.IsFaulted)
                    _rowLoad = LoadRowAsync();
                load = _rowLoad;
            }
            return await load;
        }

        private async Task<List<string>> LoadRowAsync()
        {
            // Fetched once per load and shared by every column below.
            var traitData = await Result.GetTraitData();

            // The row is filled in a local list and published only when complete, so callers
            // never see a partly filled row.
            var rowValues = new List<string>();
            foreach (var header in Headers)
            {
                try
                {
                    TraitData data = null;

                    switch (header.Type)
                    {
                        case FormDataColumnHeaderType.Trait:
                            // Only entries with IsFirst true or unset are considered. The first
                            // one whose TraitId equals the header key's Id wins, so an entry with
                            // IsFirst false is ignored.
                            data = traitData?.Where(d => d.IsFirst == true || !d.IsFirst.HasValue).FirstOrDefault(d => d.TraitId == header.Key?.Id);

                            break;

                        case FormDataColumnHeaderType.Date:
                            DateTime? date;
                            if (header.Key != null)
                            {
                                var dateData = traitData?.Where(d => d.IsFirst == true || !d.IsFirst.HasValue).FirstOrDefault(d => d.TraitId == header.Key?.Id);
                                var data1 = dateData as DateTimeTraitData;
                                DateTime? d1 = data1?.Value?.DateTime;
                                // The trait value is used first, then LocalCreated, then
                                // LocalUpdated. If the header was already recorded, the Add below
                                // throws, and the catch writes an empty value for this column.
                                date = d1 ?? Result.LocalCreated?.DateTime ?? Result.LocalUpdated?.DateTime;

                                //store our TraitData, we don't want to do another db hit later when TraitData is requested
                                _traitData.Add(header, data1);
                            }
                            else
                            {
                                date = Result.LocalCreated?.DateTime ?? Result.LocalUpdated?.DateTime;
                            }


                            // Formats with the current culture's short date pattern. A null date
                            // adds a null value. SortDate takes the first non-null date across
                            // Date columns.
                            rowValues.Add(date?.ToString("d"));
                            if (SortDate == null)
                                SortDate = date;
                            // Skips the shared trait-data recording and formatting after the
                            // switch.
                            continue;

                        case FormDataColumnHeaderType.RelatedTrait:
                            // Related-trait values come from the header's own lookup against
                            // storage and the form data.
                            data = await header.GetValue(Result.Storage, Result.FormData);
                            break;

                        case FormDataColumnHeaderType.User:
                            //this user should already have been loaded as we applied the filter to it, so it should be cached
                            if (Result.FormData.User == null)
                            {
                                // The result is stored on Result.FormData, so later loads skip the
                                // lookup.
                                Result.FormData.User = await Result.Storage.LookupAsync<User>(Result.FormData.UserId);
                            }

                            //add the username
                            rowValues.Add(Result.FormData.User?.Username);

                            continue;

                        case FormDataColumnHeaderType.FormDataName:
                            rowValues.Add(Result.FormDataName);

                            continue;

                        default:
                            Logger.Error($"Unsupported column header type: {header.Type}");
                            // Logs the unknown type, then handles the column like a Trait column.
                            goto case FormDataColumnHeaderType.Trait;
                    }

                    //process our tarit data
                    if (!_traitData.ContainsKey(header))
                        _traitData.Add(header, data);
                    else
                        Logger.Warn($"Duplicate header: {header.Text}({header.Path?.TraitPath})");

                    // A column with no data shows an empty string.
                    var displayValue = data != null ? await TraitDataViewModel.GetDisplayValue(header.Key, data, Result.Storage.App) : string.Empty;

                    //add the datavalue of our TraingData
                    rowValues.Add(displayValue);
                }
                catch (Exception ex)
                {
                    // Any failure in one column is logged and replaced by an empty value, so the
                    // row still has exactly one value per header.
                    Logger.Error(ex.Message, ex);
                    rowValues.Add(string.Empty);
                }
            }

            // Published only after every column is filled. This is what IsRowLoaded and later
            // CreateRowAsync calls check.
            _examRowValues = rowValues;
            return rowValues;
        }

        public string this[FormDataColumnHeader header]
        {
            get
            {
                // Uses the header list's own equality to find the position. A header not in
                // Headers yields null.
                var index = Headers.IndexOf(header);
                if (index >= 0)
                    return Row[index];
                return null;
            }
        }
    }
}
