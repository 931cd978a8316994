/*
 * Holds one table row as a list of cell strings lined up with a header list, plus a
 * header-to-value dictionary that the cells are built from. Both are built lazily and cached: Row
 * asks CreateRow, which calls CreateRowValue for each header, and that reads RowValues. When
 * RowValueFetchFunction is set, the next RowValues read runs it once on a background task. The new
 * dictionary replaces the cached one, the cached row is dropped, and change notifications are
 * raised for both. InvalidateHeader and ResetRow clear both caches so they rebuild from the
 * current headers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;
using Secretariat.Shared.Model;

namespace Secretariat.Core.ViewModel
{
    public class RowDataViewModel : ViewModelBase
    {
        private bool _isFirst;
        private bool _isLast;
        private bool _isNew;
        private List<string> _row;
        private IReadOnlyDictionary<string, string> _rowValues;

        protected RowDataViewModel(IList<string> headers)
        {
            AllHeaders = headers;
        }

        public bool IsNew
        {
            get => _isNew;
            set => Set(ref _isNew, value);
        }

        public bool IsFirst
        {
            get => _isFirst;
            set => Set(ref _isFirst, value);
        }

        public bool IsLast
        {
            get => _isLast;
            set => Set(ref _isLast, value);
        }


        public IList<string> AllHeaders { get; private set; }

        protected void InvalidateHeader(IList<string> header)
        {
            // The headers are swapped first so that the reset row is rebuilt against the new
            // header list.
            AllHeaders = header;
            ResetRow();
        }

        public IReadOnlyDictionary<string, string> RowValues
        {
            get
            {
                // The fetch function is taken and cleared before it runs, so repeated reads start
                // at most one background load for each assignment.
                var fetch = RowValueFetchFunction;
                RowValueFetchFunction = null;
                if (fetch != null)
                    Task.Run(() =>
                    {
                        var working = WorkingMessage.Send("RowValues");
                        RowValues = fetch.Invoke();
                        // The cached row is cleared so the next Row read rebuilds its cells from
                        // the freshly fetched dictionary.
                        _row = null;
                        RaisePropertyChanged(() => RowValues);
                        RaisePropertyChanged(() => Row);
                        working.Hide();
                    });

                // This returns the current cached dictionary at once, building it if missing,
                // while any background fetch replaces it later.
                return _rowValues ?? (_rowValues = GetRowValueDictionary());
            }

            set => Set(ref _rowValues, value);
        }


        private IReadOnlyDictionary<string, string> GetRowValueDictionary()
        {
            var rowValues = new Dictionary<string, string>();

            // Cells and headers are paired by position, e.g. headers ["Name","Age"] with row
            // ["Rex","4"] give {Name: Rex, Age: 4}.
            for (var i = 0; i < Row.Count; i++)
            {
                var header = AllHeaders[i];

                if (!rowValues.ContainsKey(header))
                    rowValues.Add(header, Row[i]);
                else
                    // we do not support duplicated headers e.g. list with multiple dates ('Updated', 'BoostersActualDate', 'BoostersActualDate')
                    throw new InvalidOperationException($"Duplicate header: '{header}'");
            }

            return rowValues;
        }


        public List<string> Row => _row ?? (_row = CreateRow());

        public void ResetRow()
        {
            // Both caches are cleared so that neither keeps values built from an old header list.
            _row = null;
            _rowValues = null;
            RaisePropertyChanged(() => Row);
        }

        /// <summary>
        /// Virtual to support subclasses that want to add additional values that did not exist before.  e.g. track which cell in which row is being modified
        /// </summary>
        /// <returns></returns>
        protected virtual List<string> CreateRow()
        {
            var list = new List<string>();

            for (var i = 0; i < AllHeaders.Count; i++)
            {
                var header = AllHeaders[i];
                list.Add(CreateRowValue(header, i));
            }

            return list;
        }

        protected virtual string CreateRowValue(string header, int index)
        {
            string rowValue;
            var rowValues = RowValues;
            if (rowValues != null)
            {
                if (rowValues.ContainsKey(header))
                {
                    rowValue = rowValues[header];
                    // Separators of the form " - " collapse to one space, e.g. "Smith - Jones"
                    // becomes "Smith Jones"; a null or empty value is returned as is.
                    if (!string.IsNullOrEmpty(rowValue))
                        rowValue = rowValue.Replace(" - ", " ");
                }
                else
                {
                    // A header that has no entry in the dictionary yields an empty cell, so the
                    // row length still matches the header count.
                    rowValue = string.Empty;
                }
            }
            else
            {
                rowValue = string.Empty;
            }

            return rowValue;
        }


        /// <summary>
        /// The next RowValues read consumes this function, and then it is set back to null.
        /// </summary>
        public Func<IReadOnlyDictionary<string, string>> RowValueFetchFunction { get; set; }
    }

    /// <summary>
    /// Adds a typed Result object to the row, fixed at construction.
    /// </summary>
    public class RowDataViewModel<T> : RowDataViewModel
    {
        public RowDataViewModel(T result, IList<string> headers) : base(headers)
        {
            Result = result;
        }

        public T Result { get; }
    }
}
