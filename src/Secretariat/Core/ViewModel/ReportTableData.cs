/*
 * Holds a report table's rows over one shared header list, and rows join only through AddRow or
 * MergeTable, which tie them to that same list. Sort orders the rows and, as a side effect,
 * records which columns hold any non-blank cell and sets the weight of empty columns to zero.
 * HasData reads that record and runs Sort first if the record was never built.
 */
using Secretariat.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Secretariat.Core.ViewModel
{
	public class ReportTableData
	{
		readonly List<ReportRowData> _rowData;

		Dictionary<FormDataColumnHeader, BooleanRef> _hasData;

		public ReportTableData(Form tableType, IList<FormDataColumnHeader> header)
		{
			TableHeader = header;
			TableType = tableType;
			_rowData = new List<ReportRowData>();
		}

		public Form TableType { get; }

		public IList<ReportRowData> RowData => _rowData;

		public IList<string> DisplayHeader
			=> TableHeader.Select(h => h.Text).ToList();

		public IList<FormDataColumnHeader> TableHeader { get; }

		// Use this method to add row data.
		public void AddRow(ReportRowData row)
		{
			// This is a reference comparison, so a row built with an equal but separate header
			// list is rejected.
			if (row.Headers != TableHeader)
				throw new InvalidOperationException();
			_rowData.Add(row);
		}

		public double GetWeight(int headerIndex)
		{
			return TableHeader[headerIndex].Weight;
		}

		public bool HasData(FormDataColumnHeader header)
		{
			if (_hasData == null)
				Sort();
			return _hasData?.ContainsKey(header) == true && _hasData[header].HasData;
		}

		public void Sort(bool descending = false)
		{
			var firstHeader = TableHeader.First();

			_hasData = TableHeader.ToDictionary(t => t, t => new BooleanRef());

			bool? allColumnsHaveData = null;

			// Besides ordering rows, the comparer scans them for column data until one call
			// reports every column seen filled, after which the scanning stops.
			_rowData.Sort((r1, r2) =>
			{
				if (allColumnsHaveData == false || allColumnsHaveData == null)
					allColumnsHaveData = CheckForData(r1, _hasData) || CheckForData(r2, _hasData);

				if (r1.SortDate != null && r2.SortDate != null)
				{
					// With descending false the newer SortDate comes first; descending true
					// reverses that order.
					return r2.SortDate.Value.CompareTo(r1.SortDate.Value) * (descending ? -1 : 1);
				}
				var td1 = r1.GetTraitData(firstHeader);
				var td2 = r2.GetTraitData(firstHeader);
				if (td1 != null && td2 != null)
				{
					switch (td1)
					{
						case DateTimeTraitData dt1:
							var value2 = ((DateTimeTraitData)td2).Value;
							// Assumes both rows hold the same trait type in the first column; a
							// missing value counts as the latest date.
							return (value2 ?? DateTimeOffset.MaxValue).CompareTo(dt1.Value ?? DateTimeOffset.MaxValue) * (descending ? -1 : 1);
					}
				}
				if (firstHeader.Key == null)
				{
					var s1 = r1.Row.First();
					var s2 = r2.Row.First();
					if (!string.IsNullOrWhiteSpace(s1) &&
						DateTime.TryParse(s1, out DateTime d1) &&
						DateTime.TryParse(s2, out DateTime d2))
						return d2.CompareTo(d1) * (descending ? -1 : 1);
				}
				return string.Compare(r1.Row.First(), r2.Row.First(), StringComparison.CurrentCultureIgnoreCase) * (descending ? -1 : 1);
			});

			// With a single row the comparer never runs, so that row is checked here instead.
			if (allColumnsHaveData == null && _rowData.Count > 0)
			{
				CheckForData(_rowData[0], _hasData);
			}

			foreach (var kvp in _hasData)
			{
				var header = kvp.Key;
				if (!kvp.Value.HasData)
				{
					int i = TableHeader.IndexOf(header);
					header.Weight = 0;
					// Writing the header back makes the zero weight reach the list even if the
					// header is a value type.
					TableHeader[i] = header;
				}
			}
		}

		private static bool CheckForData(FormDataRowData row, Dictionary<FormDataColumnHeader, BooleanRef> hasData)
		{
			// The result stays true only when every column not yet marked is filled in this row,
			// so true means all columns are now marked.
			bool rowHasAllData = true;
			foreach (var kvp in hasData)
			{
				if (!kvp.Value.HasData)
				{
					if (!string.IsNullOrWhiteSpace(row[kvp.Key]))
					{
						kvp.Value.HasData = true;
					}
					else
					{
						rowHasAllData = false;
					}

				}
			}
			return rowHasAllData;
		}

		public void MergeTable(ReportTableData table)
		{
			foreach (var th in table.TableHeader)
			{
				if (!TableHeader.Contains(th)) TableHeader.Add(th);
			}
			foreach (var td in table.RowData)
			{
				// Rebinding each row to this table's header list keeps AddRow's reference rule
				// true for merged rows.
				td.UpdateHeader(TableHeader);
				_rowData.Add(td);
			}
		}

		class BooleanRef
		{
			public bool HasData { get; set; }
		}
	}
}
