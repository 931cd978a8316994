/*
 * Holds one form-data item found by a search, with its form and a map of the traits that matched,
 * and decides how it displays and whether it matches search text. Matches come in through the
 * AddMatch overloads, either from Create, from FromJObject, or from the lazy loaders GetFormTraits
 * and GetTraitData. FromJObject does this by splitting a flat JSON row into runs of prefixed
 * columns. Every overload merges into one dictionary keyed by trait id. TraitDataDisplayMatches,
 * GetDisplayValues and Matches then read that dictionary, and display values worked out on the way
 * are written back into it. Storage must be set before any lazy loader or display lookup runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Secretariat.Core.Model
{
    /// <summary>
    /// Bindable view-model row; setters go through Set so change notifications fire only when a
    /// value actually changes.
    /// </summary>
    public class FormDataSearchResult : ViewModelBase
    {
        public string FormDataId => FormData?.Id;
        public string FormId => Form?.Id;
        public DateTimeOffset? LocalCreated => FormData?.LocalCreated;
        public DateTimeOffset? LocalUpdated => FormData?.LocalUpdated;
        /// <summary>
        /// Column prefixes that FromJObject groups by. The declaration order is the order
        /// CleanColumnName tests them in, so FormTrait is tested before Trait; a key such as
        /// "FormTrait.Id" also contains "Trait.".
        /// </summary>
        private enum ParseState { TraitData, FormTrait, Trait, FormData, Form }

        /// <summary>
        /// Keyed by trait id. Each entry holds the Trait, its FormTrait, the trait data seen so
        /// far, a match flag, and a cached display value. A null display value means it is worked
        /// out later from the first trait data item.
        /// </summary>
        private readonly Dictionary<string, (Trait, FormTrait, ICollection<TraitData>, Boolean, string)> _traitMap = 
            new Dictionary<string, (Trait, FormTrait, ICollection<TraitData>, Boolean, string)>();

        public event EventHandler IsSelectedChanged;

        /// <summary>
        /// Settable inside the assembly so lazy loading and JSON population can fill it in after
        /// construction.
        /// </summary>
        public FormData FormData { get; protected internal set; }
        public Form Form { get; protected set; }

        public string FormName => Form?.Name;
        public string FormParentId => Form?.ParentId;

        /// <summary>
        /// The icon is chosen by ReservedForms from the whole Form, and Icon casts the same number
        /// to AppIcon.
        /// </summary>
        public int FormIcon => (int) ReservedForms.GetIcon(Form);

        public string FormColor => Form?.Color;

        public AppIcon Icon => (AppIcon) FormIcon;

        /// <summary>
        /// Assigned/needed when FromJSON() is called
        /// </summary>
        [JsonIgnore]
        public IDataStorage Storage { get; set; }

        /// <summary>
        /// Prefers the update time over the creation time and falls back to a short date after a
        /// week. N0 rounds rather than truncates: 90 minutes gives "1 hour ago", 5.4 hours gives "5
        /// hours ago", and 3.6 days gives "4 days ago".
        /// </summary>
        [JsonIgnore]
        public string TimeAgo
        {
            get
            {
                var dtTime = LocalUpdated?.ToLocalTime() ?? LocalCreated?.ToLocalTime() ?? DateTime.MinValue;
                // Cannot determine how long ago form was created/updated if DateTime is MinValue
                if (dtTime == DateTime.MinValue) return null;

                // find the difference between now and the form creation/update date
                var difference = DateTimeOffset.Now - dtTime;

                // difference is less than 2 minutes ago
                if (difference.TotalMinutes < 2) return $"seconds ago";

                // difference is less than 60 minutes ago (1 hour)
                if (difference.TotalMinutes < 60) return $"{difference.TotalMinutes:N0} min ago";

                // Difference is less than 2 hours
                if (difference.TotalHours < 2) return "1 hour ago";

                // Difference is less than 24 hours but more than 2 hours
                if (difference.TotalHours < 24) return $"{difference.TotalHours:N0} hours ago";

                // Difference is less than 7 days but greater than 24 hours (1 day)
                if (difference.TotalDays < 7) return $"{difference.TotalDays:N0} days ago";

                // return formatted date string if not yet returned
                return dtTime.ToString("d");
            }
        }

        /// <summary>
        /// Null when the form data or its creation time is missing, so a binding shows nothing.
        /// </summary>
        public string DisplayCreated => LocalCreated?.ToLocalTime().ToString("d");

        public string DisplayUpdated => LocalUpdated?.ToLocalTime().ToString("d");

        /// <summary>
        /// Pairs of trait name and display value for the traits that match the current search text;
        /// recomputed on each read.
        /// </summary>
        public IReadOnlyList<Tuple<string, string>> TraitDataDisplayMatches
        {
            get
            {
                lock (_traitMap)
                {
                    // With no search text nothing counts as a match, so an empty array is returned
                    // instead of scanning the map.
                    if (string.IsNullOrEmpty(SearchString)) return new Tuple<string, string>[0];
                    return _traitMap
                        .Where(i => IsSearchStringMatch(i.Value))
                        .Select(i => new Tuple<string,string>(i.Value.Item1.Name, i.Value.Item5))
                        .ToList();
                }
            }
        }

        /// <summary>
        /// Checks one map entry against the search words, one word at a time; any single word is
        /// enough.
        /// </summary>
        private bool IsSearchStringMatch((Trait, FormTrait, ICollection<TraitData>, Boolean isMatch, string displayValue) entry)
        {
            // do not include strings that are images, files, etc.
            if (entry.Item1?.DataType == DataType.String && entry.Item1.ValueType.HasValue)
            {
                // Only string traits with a value type are filtered here; images and file
                // locations never count as text matches.
                switch ((StringValueTypes) entry.Item1.ValueType.Value)
                {
                    case StringValueTypes.Default:
                    case StringValueTypes.List:
                    case StringValueTypes.PickList:
                    case StringValueTypes.MultiSelectPickList:
                    case StringValueTypes.MultilineText:
                    case StringValueTypes.Url:
                    case StringValueTypes.ReadonlyText:
                    case StringValueTypes.Combobox:
                    case StringValueTypes.Checkboxes:
                        break;
                    case StringValueTypes.ImageAssetLocation:
                    case StringValueTypes.ImageAssetList:
                    case StringValueTypes.FileLocation:
                        return false;
                    default:
                        // A string value type missing from this switch throws, so adding one to
                        // StringValueTypes needs a case here.
                        throw new ArgumentOutOfRangeException();
                }
            }
            // Splitting on spaces with empty entries removed means "a  b" yields two words and a
            // blank search yields none.
            foreach (var s in SearchString.Split(new [] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The entry needs a trait, the match flag and a cached display value. A value
                // already contained in the item's own name is skipped so the name isn't echoed
                // back as a trait match. Comparison is case-insensitive containment, so "Ed"
                // matches "Red".
                if (entry.Item1 != null && entry.Item4 && entry.Item5 != null && !FormDataName.Contains(entry.Item5) && entry.Item5.ToLower().Contains(s.ToLower().Trim()))
                {
                    return true;
                }
            }
            return false;
        }

        public string FormDataName => FormData?.Name;

        public string Summary => FormDataName;

        private string _searchString;

        /// <summary>
        /// Setting new text refreshes TraitDataDisplayMatches, since that list depends on it.
        /// </summary>
        public string SearchString
        {
            get => _searchString;
            set
            {
                if (Set(ref _searchString, value))
                {
                    RaisePropertyChanged(() => TraitDataDisplayMatches);
                }
            }
        }

        /// <summary>
        /// True only after GetTraitData has loaded the trait data from storage; matches added by
        /// other paths don't set it.
        /// </summary>
        [JsonIgnore]
        public bool HasTraitData => _traitData != null;

        private bool _showUpdatedInfo;

        public bool ShowUpdatedInfo
        {
            get => _showUpdatedInfo;
            set => Set(ref _showUpdatedInfo, value);
        }

        /// <summary>
        /// Caches for the lazy loaders; once set they are returned without going back to storage.
        /// </summary>
        private ICollection<FormTrait> _formTraits;
        private ICollection<TraitData> _traitData;

        private bool _isSelected;
        private bool _canBeSelected;

        /// <summary>
        /// IsSelectedChanged fires only when the value really changes, not on every assignment.
        /// </summary>
        [JsonIgnore]
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (Set(ref _isSelected, value))
                    IsSelectedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        [JsonIgnore]
        public bool CanBeSelected
        {
            get => _canBeSelected;
            set => Set(ref _canBeSelected, value);
        }

        /// <summary>
        /// Multi-column layout is used only when row data exists and has at least one header.
        /// </summary>
        [JsonIgnore]
        public bool ShowColumns => RowData?.Headers != null && RowData.Headers.Count > 0;

        /// <summary>
        /// List of column headers to show when using multi-column squares
        /// </summary>
        private ViewModel.FormDataRowData _rowData;

        /// <summary>
        /// Assigning new row data also switches on the updated-info display.
        /// </summary>
        [JsonIgnore]
        public ViewModel.FormDataRowData RowData
        {
            get => _rowData;
            set
            {
                if (Set(ref _rowData, value))
                {
                    ShowUpdatedInfo = true;
                }
            }
        }

        /// <summary>
        /// Lists trait name and display value pairs from the map. matchesOnly drops entries without
        /// the match flag, and searchableOnly drops traits not marked searchable. Entries with no
        /// trait or no display value are skipped.
        /// </summary>
        protected async Task<List<(String name, string displayValue)>> GetDisplayValues(bool matchesOnly = true, bool searchableOnly = false)
        {
            var list = new List<(string, string)>();

            // Trait multi-threading contention
            var items = _traitMap.Values.ToArray();
            // The ToArray copy above is what is looped over, so GetDisplayValue can write back
            // into the map without changing the collection being enumerated.
            foreach (var item in items)
            {
                if (!item.Item4 && matchesOnly) continue; // Only return matches only flag
                if (item.Item1 == null || (!item.Item1.Searchable && searchableOnly)) continue;
                var (name, value) = await GetDisplayValue(item);
                // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                if (value != null)
                {
                    list.Add((name, value));
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the cached display value if there is one, or else formats the first trait data
        /// item. It stores the result back into the map so later calls reuse it. With nothing to
        /// show it returns (null, null).
        /// </summary>
        private async Task<(string name, string displayValue)> GetDisplayValue((Trait, FormTrait, ICollection<TraitData>, Boolean isMatch, string displayValue) item)
        {
            var name = item.Item1.Name;
            string displayValue = null;
            if (item.Item5 != null)
            {
                displayValue = item.Item5;
            }
            else if (item.Item3 != null && item.Item3.Count > 0)
            {
                // Only the first trait data item is formatted even when several were collected.
                // Storage must be set here.
                displayValue = await Secretariat.Core.ViewModel.TraitDataViewModel.GetDisplayValue(item.Item1, item.Item3.First(), Storage.App);
            }

            if (displayValue == null) return default;
            // Writes the computed value back under the trait's own id, with the other tuple parts
            // unchanged.
            _traitMap[item.Item1.Id] = 
                (item.Item1, item.Item2, item.Item3, item.Item4, displayValue);
            return (name, displayValue);
        }

        /// <summary>
        /// Looks a display value up by trait name rather than id, loading form traits and trait
        /// data first so the map is complete.
        /// </summary>
        public async Task<string> GetDisplayValue(string traitName)
        {
            await FetchTraitDataMap();
            foreach (var entry in _traitMap)
            {
                var item = entry.Value;
                // Entries created from trait data alone can lack a Trait; it is fetched by key
                // only for this name comparison.
                if (item.Item1 == null)
                {
                    item.Item1 = await Storage.LookupAsync<Trait>(entry.Key);
                }
                // The first entry whose trait name equals traitName wins; the loop ends there, and
                // null is returned if none match.
                if (item.Item1?.Name == traitName)
                {
                    var nameValue = await GetDisplayValue(item);
                    return nameValue.displayValue;
                }
            }
            return null;
        }

        public override string ToString()
        {
            return FormDataName ?? base.ToString();
        }

        /// <summary>
        /// Builds a result and adds each supplied trait data item as a match. Items whose
        /// FormDataId differs from formData.Id are logged and left out.
        /// </summary>
        public static FormDataSearchResult Create(Form form, FormData formData, ICollection<TraitData> traitData, IDataStorage storage)
        {
            var result = new FormDataSearchResult
            {
                Form = form,
                FormData = formData,
                Storage = storage,
            };
            // Without trait data the result has no matches until its lazy loaders run.
            if (traitData == null) return result;

            foreach (var traitDataItem in traitData)
            {
                if (traitDataItem.FormDataId == formData.Id)
                {
                    result.AddMatch(traitDataItem);
                }
                else
                {
                    storage.Logger.Warn(
                        $"Trait data formID {traitDataItem.FormDataId} does not match form data '{formData.Name}': {formData.Id}");
                }
            }

            return result;
        }

        public static FormDataSearchResult Create(Form form, FormData formData, IDataStorage storage)
        {
            return Create(form, formData, null, storage);
        }

        /// <summary>
        /// Loads the form data by FormDataId the first time and caches it. It also attaches this
        /// result's Form to the form data when that has none.
        /// </summary>
        public async Task<FormData> GetFormData()
        {
            var formData = FormData ?? (FormData = await Storage.LookupAsync<FormData>(FormDataId));
            if (formData.Form == null)
            {
                formData.Form = Form;
            }
            return formData;
        }

        public async Task<Form> GetForm()
        {
            return Form ?? (Form = await Storage.LookupAsync<Form>(FormId));
        }

        /// <summary>
        /// Makes sure FormData is loaded, because trait data is fetched per form data.
        /// </summary>
        public async Task<ICollection<TraitData>> GetTraitData()
        {
            if (FormData == null)
            {
                await GetFormData();
            }

            return await GetTraitData(FormData);
        }

        /// <summary>
        /// Loads trait data once and caches it. Each item is merged into the map without setting
        /// the match flag, so loading doesn't turn entries into search matches.
        /// </summary>
        private async Task<ICollection<TraitData>> GetTraitData(FormData formData)
        {
            if (_traitData != null) return _traitData;

            _traitData = await Storage.GetTraitData(formData);
            foreach (var traitData in _traitData)
            {
                AddMatch(traitData, false);
                // For traits already in the map, the loaded item gets the map's Trait and this
                // result's FormData filled in where they are missing.
                if (_traitMap.ContainsKey(traitData.TraitId))
                {
                    if (traitData.Trait == null)
                    {
                        traitData.Trait = _traitMap[traitData.TraitId].Item1;
                    }

                    if (traitData.FormData == null)
                    {
                        traitData.FormData = FormData;
                    }
                }
            }
            return _traitData;
        }

        /// <summary>
        /// Loads the form's traits once, completes each through ReservedFormTrait.Fetch, and merges
        /// them into the map without the match flag.
        /// </summary>
        public async Task<IEnumerable<FormTrait>> GetFormTraits()
        {
            if (_formTraits != null) return _formTraits;

            _formTraits = (await Storage.GetFormTraits(FormId)).ToArray();
            foreach (var formTrait in _formTraits)
            {
                await ReservedFormTrait.Fetch(formTrait, Storage);
                AddMatch(formTrait, false);
            }
            return _formTraits;
        }
        
        /// <summary>
        /// Rebuilds a result from one flat JSON row whose keys carry prefixes such as "FormData.Id"
        /// or "StringTraitData.Value". Consecutive columns with the same prefix are collected into
        /// one object and deserialized when the prefix changes. For trait data, a change of
        /// concrete type also ends the run. Example: "FormData.Id", "FormData.Name", "Form.Id",
        /// "StringTraitData.Value" gives three runs: FormData with Id and Name, Form with Id, and a
        /// StringTraitData with Value.
        /// </summary>
        public static FormDataSearchResult FromJObject(JObject item)
        {
            // Starting in the TraitData state with an empty buffer means the first column only
            // sets the state and flushes nothing.
            var state = ParseState.TraitData;
            var jsonProperty = new JObject();
            var result = new FormDataSearchResult();
            var parseStates = new List<ParseState>();
            Type currentDataType = null;
            foreach (var column in item)
            {
                // Keys without a known prefix are treated as trait data columns with no concrete
                // type.
                var (parseState, cleanProperty, dataType) = CleanColumnName(column.Key);
                var isSameParseStateDifferentType = state == parseState && dataType != currentDataType;
                currentDataType = currentDataType ?? dataType;
                // currentDataType is updated only after this flush, so a run of trait data is
                // deserialized with the type of its own columns and not that of the column that
                // ended it.
                if (state != parseState || (isSameParseStateDifferentType && state == ParseState.TraitData))
                {
                    if (jsonProperty.Count > 0)
                    {
                        // Process this data
                        parseStates.Add(state);
                        PopulateDataObject(result, jsonProperty, state, currentDataType);
                    }

                    state = parseState;
                    jsonProperty = new JObject();
                }

                // Null values are left out, so the deserialized object keeps its own defaults for
                // them.
                if (column.Value != null && column.Value.Type != JTokenType.Null)
                {
                    jsonProperty.Add(cleanProperty, column.Value);
                }

                if (dataType != null)
                {
                    currentDataType = dataType;
                }
            }
            // The loop flushes only on a change of prefix, so the last run is still buffered here.
            if (jsonProperty.Count > 0)
            {
                // Process the last data object
                parseStates.Add(state);
                PopulateDataObject(result, jsonProperty, state, currentDataType);
            }

            // Two or more runs mean the row used the prefixed layout. A row that produced one run
            // or none is deserialized directly as a FormDataSearchResult instead.
            if (parseStates.Count > 1)
            {
                 // It there is more than one thing in the string, parse it as such.
                
                // Result will be populated on the individual item parsing above
                return result;
            }

            // Otherwise this is probably a normal search result item.
            return item.ToObject<FormDataSearchResult>();
        }

        /// <summary>
        /// Splits a column key into its prefix state, the bare property name and, for trait data,
        /// the concrete TraitData type named before the dot.
        /// </summary>
        private static (ParseState parseState, string cleanProperty, Type dataType)
            CleanColumnName(string propertyKey)
        {
            Type dataType = null;
            // The first prefix found anywhere in the key decides the state, tested in enum order.
            foreach (var parseState in Enum.GetValues(typeof(ParseState)).Cast<ParseState>())
            {
                var keyCheck = parseState + ".";
                if (!propertyKey.Contains(keyCheck)) continue;
                // For trait data the part before the first dot names the type, so
                // "DecimalTraitData.Value" gives DecimalTraitData and "Value".
                if (parseState == ParseState.TraitData && propertyKey.Contains("TraitData."))
                {
                    var split = propertyKey.Split('.');
                    switch (split[0])
                    {
                        case nameof(StringTraitData):
                            dataType = typeof(StringTraitData);
                            break;
                        // A "BoolTraitData" prefix is read as StringTraitData.
                        case "BoolTraitData":
                            dataType = typeof(StringTraitData);
                            break;
                        case nameof(FormDataTraitData):
                            dataType = typeof(FormDataTraitData);
                            break;
                        case nameof(DecimalTraitData):
                            dataType = typeof(DecimalTraitData);
                            break;
                        case nameof(BlobTraitData):
                            dataType = typeof(BlobTraitData);
                            break;
                        case nameof(FormTraitData):
                            dataType = typeof(FormTraitData);
                            break;
                        case nameof(TraitGroupTraitData):
                            dataType = typeof(TraitGroupTraitData);
                            break;
                        case nameof(DateTimeTraitData):
                            dataType = typeof(DateTimeTraitData);
                            break;
                        case nameof(NumberTraitData):
                            dataType = typeof(NumberTraitData);
                            break;
                        default:
                            // Other prefixes are resolved by searching the exported types of
                            // TraitData's assembly for a name ending in the prefix. The first hit
                            // is used, and the type stays null when none matches.
                            var dataTypes = typeof(TraitData).GetTypeInfo().Assembly.ExportedTypes;
                            foreach (var type in dataTypes)
                            {
                                if (type.Name.EndsWith(split[0]))
                                {
                                    dataType = type;
                                    break;
                                }
                            }
                            break;
                    }

                    return (parseState, split[1], dataType);
                }
                // Other prefixes are removed wherever they appear in the key, leaving the property
                // name.
                return (parseState, propertyKey.Replace(keyCheck, string.Empty), null);
            }
            // No prefix found: the key is used unchanged as a trait data property with no type.
            return (ParseState.TraitData, propertyKey, null);
        }

        /// <summary>
        /// Deserializes one buffered run with the metadata and DateTimeOffset converters. Form and
        /// FormData are assigned directly, and the other kinds are merged through AddMatch.
        /// </summary>
        private static void PopulateDataObject(FormDataSearchResult result, JToken jsonObject, ParseState state, Type traitDataType = null)
        {
            var serializer = new JsonSerializer();
            serializer.Converters.Add(new MetaDataConverter());
            serializer.Converters.Add(new DateTimeOffsetConverter());
            switch (state)
            {
                case ParseState.TraitData:
                    // Trait data whose concrete type couldn't be resolved is dropped, because the
                    // abstract type can't be chosen for deserialization.
                    if (traitDataType != null)
                    {
                        // ReSharper disable once RedundantCast
                        var traitData = (TraitData) jsonObject.ToObject(traitDataType, serializer);
                        result.AddMatch(traitData);
                    }
                    break;
                case ParseState.Trait:
                    result.AddMatch(jsonObject.ToObject<Trait>(serializer));
                    break;
                case ParseState.FormData:
                    result.FormData = jsonObject.ToObject<FormData>(serializer);
                    break;
                case ParseState.Form:
                    result.Form = jsonObject.ToObject<Form>(serializer);
                    break;
                case ParseState.FormTrait:
                    result.AddMatch(jsonObject.ToObject<FormTrait>(serializer));
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(state), state, null);
            }
        }

        /// <summary>
        /// Adds a form trait as a search match.
        /// </summary>
        protected void AddMatch(FormTrait formTrait)
        {
            AddMatch(formTrait, true);
        }
        /// <summary>
        /// Merges a form trait into the map. On an existing entry the new FormTrait replaces the
        /// old one and the match flag is OR-ed. Trait data and display value are kept.
        /// </summary>
        private void AddMatch(FormTrait formTrait, Boolean isMatch)
        {
            if (_traitMap.ContainsKey(formTrait.TraitId))
            {
                var mapValue = _traitMap[formTrait.TraitId];
                // The update is written under the same key the entry was found by; a null Trait
                // is handled by the next lines.
                _traitMap[formTrait.TraitId] =
                    (mapValue.Item1 ?? formTrait.Trait,
                        formTrait, mapValue.Item3, mapValue.Item4 | isMatch, mapValue.Item5);
                // Fills in the form trait's missing Trait and Form from the map and this result,
                // so callers get a completed object back.
                if (formTrait.Trait == null)
                {
                    formTrait.Trait = mapValue.Item1;
                }

                if (formTrait.Form == null)
                {
                    formTrait.Form = Form;
                }
            }
            else
            {
                // A new entry starts with no trait data and no display value.
                var mapValue = (formTrait.Trait, formTrait, (ICollection<TraitData>) new TraitData[0], isMatch, (string)null);
                lock (_traitMap)
                {
                    _traitMap.Add(formTrait.TraitId, mapValue);
                }
            }
        }
        /// <summary>
        /// Merges a trait into the map. For this overload the trait's Searchable flag acts as the
        /// match flag, OR-ed with any existing flag, and the new Trait replaces the stored one.
        /// </summary>
        protected void AddMatch(Trait trait)
        {
            // Multi-threading contention
            var key = trait.Id;
            if (_traitMap.ContainsKey(key))
            {
                var mapValue = _traitMap[key];
                _traitMap[key] = (
                    trait, mapValue.Item2, mapValue.Item3,
                    trait.Searchable || mapValue.Item4, mapValue.Item5);
            }
            else
            {
                var mapValue = (trait, (FormTrait)null, 
                    (ICollection<TraitData>) new TraitData[0], trait.Searchable, (string)null);
                _traitMap.Add(key, mapValue);
            }
        }
        /// <summary>
        /// Merges one trait data item into the map and links it to this result's FormData. Calls
        /// without an isMatch argument mark the entry as a match; the loaders pass false.
        /// </summary>
        protected void AddMatch(TraitData traitData, Boolean isMatch = true)
        {
            // With neither TraitId nor a Trait there is no key, so only the FormData link below is
            // done and the item is not stored.
            var key = traitData.TraitId ?? traitData.Trait?.Id;
            // A FormDataId that differs from this result's is logged as an error, and the item is
            // still merged.
            if (traitData.FormData == null && FormData != null)
            {
                if (traitData.FormDataId == FormDataId)
                {
                    traitData.FormData = FormData;
                }
                else
                {
                    Storage?.Logger.Error(
                        $"Adding trait data match to '{FormDataName}' that does not match id {FormDataId} != {traitData.FormDataId}");
                }
            }

            if (key != null && _traitMap.ContainsKey(key))
            {
                // Multi-threading contention
                var mapValue = _traitMap[key];
                // Appending builds a new list from the old collection, which may be a fixed array.
                // The display value is reset to null so it is worked out again with the new data.
                _traitMap[key] = (mapValue.Item1 ?? traitData.Trait, mapValue.Item2,
                    new List<TraitData>(mapValue.Item3) { traitData },
                    mapValue.Item4 | isMatch, null);
                if (mapValue.Item1 != null && traitData.Trait == null)
                {
                    traitData.Trait = mapValue.Item1;
                }
            }
            // ReSharper disable once RedundantIfElseBlock
            else if (key != null)
            {
                // A new string trait data entry uses its own value as the initial display value;
                // other kinds start with none.
                var label = 
                    (traitData as StringTraitData)?.Value;
                var mapValue = (traitData.Trait, (FormTrait)null,
                    (ICollection<TraitData>)new[] { traitData }, isMatch, label);
                // The key is checked again under the lock, so a second add of the same key is
                // logged instead of throwing from Add.
                lock (_traitMap)
                {
                    // Multi-threading contention
                    if (!_traitMap.ContainsKey(key))
                    {
                        _traitMap.Add(key, mapValue);
                    }
                    else
                    {
                        Storage?.Logger.Warn($"Map already contained trait key for trait {key}");
                    }
                }
            }
        }

        /// <summary>
        /// Merges another result for the same form and form data into this one and throws if the
        /// ids differ. Shared keys combine their trait data and are always marked as matches.
        /// </summary>
        internal void AddMatch(FormDataSearchResult result)
        {
            // Intentional overwrite; this is for combining a name result with a general search 
            // result.
            if (result.FormId != FormId || result.FormDataId != FormDataId)
            {
                throw new InvalidOperationException("Cannot add matches for differing form data Ids");
            }
            foreach (var pair in result._traitMap)
            {
                if (_traitMap.ContainsKey(pair.Key))
                {
                    var existingEntry = _traitMap[pair.Key];
                    // Trait data from both sides is concatenated, and Distinct drops repeats by
                    // TraitData's equality.
                    var rowDataTraitData = existingEntry.Item3.ToList();
                    rowDataTraitData.AddRange(pair.Value.Item3);
                    rowDataTraitData = rowDataTraitData.Distinct().ToList();
                    // The other result's Trait and FormTrait win when present. The display value
                    // is cleared so it is worked out again from the combined data.
                    var combinedValue = (pair.Value.Item1 ?? existingEntry.Item1, 
                        pair.Value.Item2 ?? existingEntry.Item2, 
                        (ICollection<TraitData>)rowDataTraitData, 
                        true, (string)null);
                    _traitMap[pair.Key] = combinedValue;
                }
                else
                {
                    lock (_traitMap)
                    {
                        // Keys only in the other result are copied as they are, so both results
                        // then hold the same trait data collection object.
                        _traitMap.Add(pair.Key, pair.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Convenience overload that collects the words into a list.
        /// </summary>
        public Task<bool> Matches(params string[] searchStrings)
        {
            return Matches(searchStrings.ToList());
        }
        /// <summary>
        /// Case-insensitive prefix matching at the start of a word. Every word must match the form
        /// data name, or any single word must match a searchable trait's display value. Example:
        /// for the name "blue widget", "wid" and "bl" match on the name, while "wid" and "red" fall
        /// through to the traits.
        /// </summary>
        public async Task<bool> Matches(IReadOnlyCollection<string> searchStrings)
        {
            // A null word list never matches, while an empty list matches through All on the name
            // check.
            if (searchStrings == null) return false;

            var formDataName = FormDataName.ToLowerInvariant();
            searchStrings = searchStrings.Select(s => s.ToLowerInvariant()).ToList();
            // Word starts are found only after a space, so "widget" matches "blue widget" but
            // "dget" does not.
            if (searchStrings.All(s => formDataName.StartsWith(s) || formDataName.Contains(" " + s)))
            {
                return true;
            }

            foreach (var searchString in searchStrings)
            {
                // Uses all map entries whatever their match flag, but only searchable traits. It
                // reads only what is already in the map and loads nothing.
                var map = await GetDisplayValues(false, true);
                foreach (var item in map)
                {
                    if (string.IsNullOrEmpty(item.Item2)) continue;
                    var value = item.Item2.ToLowerInvariant();
                    if (value.StartsWith(searchString) || value.Contains(" " + searchString)) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Form traits are loaded first, so trait data merged afterwards can take its Trait from
        /// the entries they created.
        /// </summary>
        private async Task FetchTraitDataMap()
        {
            await GetFormTraits();
            await GetTraitData();
        }
    }
}
