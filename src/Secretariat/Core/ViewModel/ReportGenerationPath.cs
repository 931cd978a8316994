/*
 * Describes one report request: a quick filter whose first form filter is the searched form, an
 * optional filter form and column path, a date range and column options. ReportName returns a set
 * name or, when none is set, builds one from those parts, so SetFilterColumn or a Filter change
 * alters the default name.
 */
using Newtonsoft.Json;
using Secretariat.Core.Model;
using Secretariat.Core.Util;
using System;
using System.Linq;

namespace Secretariat.Core.ViewModel
{
	public class ReportGenerationPath
	{
		private string _reportName;

		public ReportGenerationPath(QuickFilter filter, FormDataColumnPath generationPointFilterColumn = null)
		{
			this.Filter = filter;
			FilterColumnPath = generationPointFilterColumn;
		}

		public QuickFilter Filter { get; set; }

		public bool IncludeUserColumn { get; set; } = false;


		public bool AllRootFormTraits { get; set; } = false;

		[JsonIgnore]
		public Form SearchForm => Filter.Query.FormFilters?.FirstOrDefault();

		public FormDataColumnPath FilterColumnPath { get; protected set; }

		public Form FilterForm { get; protected set; }

		public void SetFilterColumn(Form form, FormDataColumnPath columnPath)
		{
			FilterForm = form;
			FilterColumnPath = columnPath;
		}

		[JsonIgnore]
		public string ReportName
		{
			get
			{
				// A null stored name falls back to a freshly generated name on every read, so
				// assigning null restores the default.
				return _reportName ?? GenerateDefaultReportName();
			}
			set
			{
				_reportName = value;
			}
		}

		string GenerateDefaultReportName()
		{
			if (SearchForm == null && FilterColumnPath == null)
			{
				return (FilterForm != null) ? FilterForm.Name + " Report" : null;
			}
			// Example: search form "Exam" and a column path ending in trait "Patient" give "Exam
			// Report by Patient"; with no search form the leading space is trimmed, giving "Report
			// by Patient".
			return (SearchForm?.Name + " Report" + GetFilterByFormString()).Trim();
		}

		private string GetFilterByFormString()
		{
			var name = FilterColumnPath?.Last?.Trait.Name;
			if (name != null)
			{
				return " by " + name;
			}
			return string.Empty;
		}

		[JsonIgnore]
		public string FilterFormName => FilterColumnPath?.Last?.Trait.Name ?? FilterForm?.Name;

		public DateTimeOffset? StartDate { get; set; }
		public DateTimeOffset? EndDate { get; set; }

		public static ReportGenerationPath CreateDefaultReport(Form filterForm)
		{
			var generationPath = new ReportGenerationPath
						(
							new QuickFilter
							{
								Query = new FormDataQuery
								{
									Descending = true,
									SortOption = SortOption.Created
								},
								VisibleColumns = new[]
								{
									(FormDataColumnHeaderType.Date, (string)null),
									(FormDataColumnHeaderType.User, (string)null)
								}
							}
						)
			{
				AllRootFormTraits = true,
			};
			generationPath.SetFilterColumn(filterForm, null);
			return generationPath;
		}
	}
}
