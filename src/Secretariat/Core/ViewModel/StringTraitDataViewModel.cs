/*
 * Edits one string trait value and chooses which view model a string trait gets. Value is only an
 * alias of DisplayValue, so its change notice is raised when the display text changes. Create maps
 * the trait's ValueType to an editor class and falls back to a list view model for types without
 * an editor. Tab moves in either direction, while Enter or Return advance only on single-line
 * text. CommitSaveData copies Value into TraitData before a save.
 */
using System;

using Mvvm.Core.Notification;

using Secretariat.Core.Data;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class StringTraitDataViewModel : TraitDataListItemViewModel<StringTraitData>
    {
        public StringTraitDataViewModel(ITraitDataHost parent, Trait trait, StringTraitData traitData) : base(parent, trait, traitData)
        {
            // Value forwards to DisplayValue, so this seeds the displayed text from the stored
            // string.
            Value = traitData.Value;
            switch (ValueType)
            {
                case StringValueTypes.Default:
                case StringValueTypes.MultilineText:
                    AllowRawEdit = true;
                    break;
            }
        }

        /// <summary>
        /// Only a Tab, matched case-insensitively, is passed on to the base; any other type returns
        /// false.
        /// </summary>
        public override bool OnMovePrevious(string type)
        {
            if (type.ToLowerInvariant() != "tab")
            {
                return false;
            }

            return base.OnMovePrevious(type);
        }

        /// <summary>
        /// A trait without a ValueType counts as Default; any other integer is cast straight to the
        /// enum.
        /// </summary>
        public StringValueTypes ValueType => Trait.ValueType.HasValue ? (StringValueTypes)Trait.ValueType.Value : StringValueTypes.Default;

        public override bool IsMultiline => ValueType == StringValueTypes.MultilineText;

        public string Value
        {
            get { return DisplayValue; }
            set { DisplayValue = value; }
        }

        /// <summary>
        /// AddNewCommand re-checks whether it can run each time the text changes.
        /// </summary>
        protected override void OnDisplayValueChanged(string previous, string value)
        {
            base.OnDisplayValueChanged(previous, value);
            AddNewCommand?.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(Value));
        }

        private bool _commandButtonsVisible;

        public bool CommandButtonsVisible
        {
            get { return _commandButtonsVisible; }
            set { Set(ref _commandButtonsVisible, value); }
        }


        /// <summary>
        /// DisplayEditor is computed from AllowRawEdit and IsMultiline, so a change to either is
        /// also reported as a DisplayEditor change; the nested call matches neither name and does
        /// not recurse.
        /// </summary>
        public override void RaisePropertyChanged(string propertyName = null)
        {
            base.RaisePropertyChanged(propertyName);
            if (propertyName == nameof(AllowRawEdit) || propertyName == nameof(IsMultiline))
            {
                RaisePropertyChanged(nameof(DisplayEditor));
            }
        }

        public bool DisplayEditor => !AllowRawEdit || IsMultiline;

        /// <summary>
        /// Tab always reaches the base. Multiline text returns false for every other key, and
        /// single-line text advances only on Enter or Return.
        /// </summary>
        public override bool OnAdvanceInput(string input)
        {
            var type = input.ToLowerInvariant();
            if (type == "tab")
            {
                return base.OnAdvanceInput(input);
            }

            if(IsMultiline)
            {
                return false;
            }

            return (type == "enter" || type == "return" || type == "tab") && base.OnAdvanceInput(input);
        }

        /// <summary>
        /// Joining a list shows the command buttons and turns raw editing off; a null list hides
        /// the buttons but leaves raw editing off.
        /// </summary>
        protected override void OnParentListSet(ListTraitDataViewModel<StringTraitData> value)
        {
            base.OnParentListSet(value);
            CommandButtonsVisible = value != null;
            AllowRawEdit = false;
        }


        public static TraitDataViewModel<StringTraitData> Create(ITraitDataHost parent, Trait trait, StringTraitData stringTraitData)
        {
            if (!trait.ValueType.HasValue || trait.ValueType.Value == (int)StringValueTypes.Default)
            {
                return new StringTraitDataViewModel(parent, trait, stringTraitData);
            }

            var type = (StringValueTypes) trait.ValueType.Value;
            switch (type)
            {
                case StringValueTypes.List:
                    return new StringListTraitDataViewModel(parent, trait, stringTraitData);
                case StringValueTypes.ImageAssetList:
                    return GetImageAssetListViewModel(parent, trait, stringTraitData);
                case StringValueTypes.PickList:
                    return new PickListTraitDataViewModel(parent, trait, stringTraitData);
                case StringValueTypes.MultilineText:
                    return new StringTraitDataViewModel(parent, trait, stringTraitData);
                case StringValueTypes.Checkboxes:
                    return new MultiSelectTraitDataViewModel(parent, trait, stringTraitData);
                default:
                    // An unknown value type is tolerated only by display-only or non-entry hosts,
                    // which go on to the fallback below; an editing host gets an
                    // ArgumentOutOfRangeException.
                    if (parent.LoadDisplayTextOnly || !parent.SupportsDataEntry)
                    {
                        //Just in case there are detail displays for these types
                        goto case StringValueTypes.ImageAssetLocation;
                    }
                    throw new ArgumentOutOfRangeException("type", type, $"Unsupported StringValueType {type} for trait {trait.Name}");

                case StringValueTypes.ImageAssetLocation: //Supported for display view model only
                case StringValueTypes.FileLocation:
                case StringValueTypes.MultiSelectPickList:
                case StringValueTypes.Url:
                case StringValueTypes.ReadonlyText:
                case StringValueTypes.Combobox:
                    // Example: a ReadonlyText trait in a display-only host with an empty value
                    // only logs the error, skips the user message and still gets a list view
                    // model.
                    parent.Logger.Error($"View model for value type {type} does not exist");
                    if ((!parent.LoadDisplayTextOnly && parent.SupportsDataEntry) || !string.IsNullOrEmpty(stringTraitData.Value))
                    {
                        UserNotification.SendError(
                           $"String value type {type} is not supported in this version of the software.  Check for updates.", "Version Mismatch");
                    }
                    return new StringListTraitDataViewModel(parent, trait, stringTraitData);
            }
        }

        /// <summary>
        /// Only one TraitDatasource value has a dedicated view model, built with a cache manager
        /// taken from the app's container; any other source shows an error and falls back to a list
        /// view model.
        /// </summary>
        private static TraitDataViewModel<StringTraitData> GetImageAssetListViewModel(ITraitDataHost parent,
            Trait trait, StringTraitData stringTraitData)
        {
            var datasource = ReservedMetaData.GetTraitDataSource(trait);
            if (datasource == TraitDatasource.ZenbeviaUltrasound)
            {
                return new ZenbeviaUltrasoundTraitDataViewModel(parent, trait, stringTraitData,
                    parent.App.Ioc.Get<ICloudCacheManager>());
            }

            UserNotification.SendError("TODO - not implemented.  Image asset view model", "TODO");
            return new StringListTraitDataViewModel(parent, trait, stringTraitData);

        }

        /// <summary>
        /// TraitData is updated before the check. The result is true when Value has text or
        /// ExistsInDatabase is set, so an emptied existing value gives true and an empty new one
        /// gives false.
        /// </summary>
        protected internal override bool CommitSaveData()
        {
            TraitData.Value = Value;
            return !string.IsNullOrEmpty(Value) || ExistsInDatabase;
        }
    }
}
