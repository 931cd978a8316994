/*
 * Combines several single-point report generators that share one path, storage and detail flag
 * into one report. FetchData awaits each generator in turn and merges their tables by form, so a
 * form found in several generators ends up as one merged table. Each generator's own summary
 * becomes one entry of SecondaryData.
 */
using Secretariat.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Secretariat.Core.ViewModel
{
	public class CombinedReportDataGenerator : IReportDataGenerator
	{
		private readonly IList<ReportDataGenerator> _generators;
		private string _reportName;

		public CombinedReportDataGenerator(ReportGenerationPath path, IDataStorage storage,bool includeDetails, params (FormDataColumnPath,FormData)[] generationPoints)
		{
			Path = path;
			IsDetailed = includeDetails;
			_generators = new List<ReportDataGenerator>();
			foreach(var point in generationPoints)
			{
				_generators.Add(new ReportDataGenerator(path, storage, includeDetails, point)
				{
					ShowFilteredColumn = true
				});
			}
		}

		public ReportGenerationPath Path { get; }

		public string ReportName
		{
			// Unless a name has been set, the name is the path's name plus the number of
			// generators, e.g. "Sales" with three points gives "Sales (3)".
			get => _reportName ?? Path.ReportName + String.Format(" ({0})", _generators.Count);
			set => _reportName = value;
		}

		public string ReportColor => Path.FilterForm?.Color;

		public bool IsDetailed { get; }

		public async Task<IList<ReportTableData>> FetchData()
		{
			Dictionary<Form, ReportTableData> dictionary = null;
			foreach(var generator in _generators)
			{
				var tables = await generator.FetchTables();
				// The first generator's dictionary is reused as the accumulator, and later tables
				// are merged into it or added to it.
				if (dictionary == null)
				{
					dictionary = tables;
				}
				else
				{
					foreach(var kvp in tables)
					{
						if (dictionary.ContainsKey(kvp.Key))
							dictionary[kvp.Key].MergeTable(kvp.Value);
						else
							dictionary.Add(kvp.Key, kvp.Value);
					}
				}
			}

			// Null when there were no generation points, because the dictionary is only created
			// from the first generator's result.
			return dictionary?.Values.ToList();
		}

		public IReportSummaryData PrimaryData => null;

		public IReportSummaryData[] SecondaryData => _generators.Select(g => g.PrimaryData).ToArray();
	}
}
