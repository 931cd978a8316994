using MvvmHelpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Secretariat.Core.Model
{
    /// <summary>
    /// Structure for creating queries for form data
    /// </summary>
    public struct FormDataQuery
    {
        /// <summary>
        /// Simple string query words search
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SearchString { get; set; }

        /// <summary>
        /// Sort option
        /// </summary>
        public SortOption SortOption { get; set; }

        /// <summary>
        /// Query filter for form data id
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string FormDataId { get; set; }

        /// <summary>
        /// Direction of sorting
        /// </summary>
        public bool Descending { get; set; }

        /// <summary>
        /// Limit number of results
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? Limit { get; set; }

        /// <summary>
        /// Filter result date starts here
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTimeOffset? StartDate { get; set; }

        /// <summary>
        /// Filter result date ends here
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTimeOffset? EndDate { get; set; }


        /// <summary>
        /// Omitted from the JSON when null, like the other optional filters.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTimeOffset? RelativeDate { get; set; }

        /// <summary>
        /// Include results of forms in this collection
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Form[] FormFilters { get; set; }

        /// <summary>
        /// Include results created by these users
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public User[] UserFilters { get; set; }

        /// <summary>
        /// Include results based on traits included in the form data object
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public TraitFilter[] TraitFilters { get; set; }

        /// <summary>
        /// Always serialized, unlike the nullable filters.
        /// </summary>
        public bool FormDataNameSearch { get; set; }

        [JsonIgnore]
        public Form[] Forms => FormFilters ?? new Form[0];

        [JsonIgnore]
        public User[] Users => UserFilters ?? new User[0];

        [JsonIgnore]
        public ITraitFilter[] Filters => TraitFilters ?? new TraitFilter[0];

        public bool Matches(FormDataQuery other)
        {
            return JsonConvert.SerializeObject(this) == JsonConvert.SerializeObject(other);
        }

        /// <summary>
        /// Execute the query defined in this object
        /// </summary>
        public Task<ICollection<FormDataSearchResult>> ExecuteAsync(IDataStorage storage, CancellationToken? token = default)
        {
            // A null token is replaced with CancellationToken.None, so the storage layer always
            // receives a token.
            return storage.SearchFormData(this, token ?? CancellationToken.None);
        }

        /// <summary>
        /// Because FormDataQuery is a struct, this cache lives in each copy. A copy taken before
        /// the first read computes the split again. The cache is not cleared when SearchString
        /// changes, so the value seen first is kept.
        /// </summary>
        private string[] _splitSearchString;

        /// <summary>
        /// Convert simple search string into an array
        /// Each word in the search string is turned into an array item
        /// </summary>
        [JsonIgnore]
        public string[] SplitSearchStrings { 
            get
            {
                // When the search string is blank the result is null, which is never cached, so
                // the split runs again on each read.
                return _splitSearchString ?? (_splitSearchString = SplitSearchString(SearchString));
            }

            }

        /// <summary>
        /// Splits on single spaces only and drops empty pieces, so "bay  mare" gives ["bay",
        /// "mare"]. Tabs and newlines stay inside words.
        /// </summary>
        private static string[] SplitSearchString(string searchString)
        {
            string[] splitStrings = null;
            if (!string.IsNullOrWhiteSpace(searchString))
            {
                splitStrings = searchString.Split(' ')
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToArray();
            }

            return splitStrings;
        }
    }
}
