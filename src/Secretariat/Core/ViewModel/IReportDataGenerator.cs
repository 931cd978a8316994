using System.Collections.Generic;
using System.Threading.Tasks;

namespace Secretariat.Core.ViewModel
{
    /// <summary>
    /// The cardinality of the primary and secondary data in a report.
    /// </summary>
    public enum ReportCardinality
    { 
        OneToOne,
        OneToMany,
        ManyToOne,
        ManyToMany
    }

    /// <summary>
    /// Produces report tables from the primary data and any secondary data.
    /// </summary>
    public interface IReportDataGenerator
    {
        /// <summary>
        /// Returns the path taken by the implementation to generate data
        /// </summary>
        /// <value>The path.</value>
        ReportGenerationPath Path { get; }

        /// <summary>
        /// Gets/sets the name of the report, i.e. Group By 'Blah blah', blah blah
        /// </summary>
        /// <value>The name of the report.</value>
        string ReportName { get; set; }

        /// <summary>
        /// The color is held as a string.
        /// </summary>
        string ReportColor { get; }

        /// <summary>
        /// Whether the report shows details rather than a summary.
        /// </summary>
        bool IsDetailed { get; }

        /// <summary>
        /// Returns the rows built from PrimaryData and SecondaryData.
        /// </summary>
        Task<IList<ReportTableData>> FetchData();

        /// <summary>
        /// Returns the object data used to query for / summarize data
        /// </summary>
        /// <value>The form data.</value>
        IReportSummaryData PrimaryData { get; }

        /// <summary>
        /// If any related form data was used to retrieve data, this member contains that data
        /// </summary>
        /// <value>The form data.</value>
        IReportSummaryData[] SecondaryData { get; }
    }
}
