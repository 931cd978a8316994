using System.Collections.Generic;
using System.Threading.Tasks;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    /// <summary>
    /// Describes the summary data used within reporting
    /// </summary>
    public interface IReportSummaryData
    {
        /// <summary>
        /// The form data that generated the summary data
        /// </summary>
        /// <value>The source.</value>
        FormData Source { get; }

        /// <summary>
        /// The display name of the summary.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Builds the summarized trait values from Source.
        /// </summary>
        Task<IList<TraitDataViewModel>> GetSummaryData();
    }
}
