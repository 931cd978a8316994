using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    /// <summary>
    /// Implemented by contexts that can act on a search result.
    /// </summary>
    public interface ISearchViewModelParent
    {
        /// <summary>
        /// Invoked when a search result has been selected in the parent context
        /// </summary>
        /// <returns><c>true</c> if the parent handled the result, <c>false</c> otherwise</returns>
        /// <param name="result">Result.</param>
        bool OnSearchResultSelected(FormDataSearchResult result);
    }
}
