/*
 * A three-step wizard view model for adding a new field (a Trait plus its FormTrait link) to a
 * form. The steps are naming it, choosing a value type and configuring that type. At construction
 * it builds a sorted catalog of selectable types from the value-type enums through the
 * CreateValueType overloads, and shows a filtered copy of it. CurrentScreen and the new/existing
 * mode (ShowExisting) drive the visibility flags, the help text and whether Next, Previous and OK
 * are enabled. OnLoad must supply the NewTraitMessage before saving. SelectOk then saves on a
 * background task, copies the field to every descendant form, and closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using LorroMex.Core.Helpers;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class NewTraitViewModel : ScreenViewModel<NewTraitMessage>, IFormTraitEditor
    {
        /// <summary>
        /// Full catalog built once in the constructor and never changed afterwards; TraitDataTypes
        /// is only ever rebuilt or trimmed from this list.
        /// </summary>
        readonly List<TraitDataTypeViewModel> masterTraitDataTypes;
        /// <summary>
        /// Backing field for SelectedTypeFilter. The constructor applies its initial Standard value
        /// by calling InvalidateFilter directly rather than through the setter.
        /// </summary>
        TraitDataTypeFilters selectedTypeFilter = TraitDataTypeFilters.Standard;

        /// <summary>
        /// The steps run in order of dependency: help text first (CurrentScreen defaults to Name,
        /// so "Step 1"), then the master catalog, then the shown collection, which starts full and
        /// is trimmed to Standard. The passed previous filter is All because the collection still
        /// holds every entry at that point. The Trait and FormTrait are created once, linked, and
        /// reused by every later save.
        /// </summary>
        public NewTraitViewModel(ILogger logger, IDataStorage storage)
        {
            Storage = storage;
            Existing = new SelectExistingTraitViewModel(this);
            Logger = logger;
            InvalidateHelpText();
            TypeFilterOptions = ((TraitDataTypeFilters[])Enum.GetValues(typeof(TraitDataTypeFilters))).ToList();
            masterTraitDataTypes = LoadTraitDataTypes();
            TraitDataTypes = new ObservableCollection<TraitDataTypeViewModel>(masterTraitDataTypes);
            InvalidateFilter(selectedTypeFilter, TraitDataTypeFilters.All);

            Trait = DataObject.New<Trait>();
            FormTrait = DataObject.New<FormTrait>();
            FormTrait.Trait = Trait;
            FormTrait.TraitId = Trait.Id;
        }

        public IDataStorage Storage { get; }

        public SelectExistingTraitViewModel Existing { get; }

        public ILogger Logger { get; }

        /// <summary>
        /// Null until OnLoad runs, so FormName is null and Close does nothing before then.
        /// </summary>
        public NewTraitMessage Message { get; private set; }

        public string FormName => Message?.Form?.Name;

        /// <summary>
        /// Has no storage of its own: it is the inverse of ShowExisting, and the change
        /// notifications for both come from the ShowExisting setter.
        /// </summary>
        public bool ShowNew
        {
            get { return !ShowExisting; }
            set { ShowExisting = !value; }
        }

        bool showExisting;

        public bool ShowExisting
        {
            get { return showExisting; }
            set
            {
                // Set returns true only on an actual change, so dependent flags and commands are
                // refreshed only then.
                if (Set(ref showExisting, value))
                {
                    RaisePropertyChanged(()=>ShowNew);
                    RaisePropertyChanged(() => ShowTraitTypeSelection);
                    RaisePropertyChanged(() => ShowExistingTraitSelection);
                    InvalidateCommands();
                }
            }
        }

        public bool ShowTraitName => CurrentScreen == Screen.Name;

        RelayCommand _fromExistingCommand;
        /// <summary>
        /// Commands are created on first access and then cached, so bindings always see the same
        /// instance.
        /// </summary>
        public RelayCommand FromExistingCommand => _fromExistingCommand ?? (_fromExistingCommand = new RelayCommand(ShowExistingTraitTemplates));

        RelayCommand _createNewCommand;
        public RelayCommand CreateNewCommand => _createNewCommand ?? (_createNewCommand = new RelayCommand(ShowCreateNew));

        RelayCommand _closeCommand;
        public RelayCommand CloseCommand => _closeCommand ?? (_closeCommand = new RelayCommand(Close));

        string _traitName;
        public string TraitName
        {
            get { return _traitName; }
            set
            {
                // Next on the Name screen depends on the name being non-empty, so it is re-queried
                // on every change.
                if (Set(ref _traitName, value))
                {
                    RaiseCanNavigateNextChanged();
                }
            }
        }

        string _traitDescription;
        public string TraitDescription
        {
            get { return _traitDescription; }
            set
            {
                Set(ref _traitDescription, value);
            }
        }

        Screen _currentScreen;
        public Screen CurrentScreen
        {
            get { return _currentScreen; }
            set
            {
                // The configure step is set up before InvalidateCommands runs. That way
                // CanSelectOk and ErrorMessage read the EditControls loaded for the newly selected
                // type, not stale ones.
                if (Set(ref _currentScreen, value))
                {
                    RaisePropertyChanged(() => ShowSelectType);
                    RaisePropertyChanged(() => ShowTraitName);
                    RaisePropertyChanged(() => ShowTraitTypeSelection);
                    RaisePropertyChanged(() => ShowExistingTraitSelection);
                    RaisePropertyChanged(() => ShowConfiguration);
                    InvalidateHelpText();
                    if (value == Screen.ConfigureValueType)
                    {
                        SetupConfigureValueTypeScreen();
                    }
                    InvalidateCommands();
                }
            }
        }

        public bool ShowSelectType => CurrentScreen == Screen.DataType;

        RelayCommand _previousCommand;
        /// <summary>
        /// CanGoPrevious is re-queried through InvalidateCommands whenever the screen or the
        /// selection changes.
        /// </summary>
        public RelayCommand PreviousCommand => _previousCommand ?? (_previousCommand = new RelayCommand(MovePrevious, CanGoPrevious));

        string _currentScreenHelp;
        public string CurrentScreenHelp
        {
            get { return _currentScreenHelp; }
            set
            {
                Set(ref _currentScreenHelp, value);
            }
        }

        /// <summary>
        /// On the DataType screen, exactly one of this flag and ShowExistingTraitSelection is true,
        /// depending on the mode. On every other screen both are false.
        /// </summary>
        public bool ShowTraitTypeSelection => CurrentScreen == Screen.DataType && ShowNew;

        public bool ShowExistingTraitSelection => CurrentScreen == Screen.DataType && ShowExisting;

        public bool ShowConfiguration => CurrentScreen == Screen.ConfigureValueType;

        IList<TraitDataTypeFilters> _typeFilterOptions;
        public IList<TraitDataTypeFilters> TypeFilterOptions
        {
            get { return _typeFilterOptions; }
            set { Set(ref _typeFilterOptions, value); }
        }

        ObservableCollection<TraitDataTypeViewModel> _traitDataTypes;
        public ObservableCollection<TraitDataTypeViewModel> TraitDataTypes
        {
            get { return _traitDataTypes; }
            set
            {
                Set(ref _traitDataTypes, value);
            }
        }

        public TraitDataTypeFilters SelectedTypeFilter
        {
            get { return selectedTypeFilter; }
            set
            {
                // The old filter is captured before Set overwrites it, because InvalidateFilter
                // needs it to choose between trimming in place and rebuilding.
                var prev = selectedTypeFilter;
                if (Set(ref selectedTypeFilter, value))
                {
                    InvalidateFilter(value, prev);
                }
            }
        }

        TraitDataTypeViewModel _selectedTraitDataType;
        public TraitDataTypeViewModel SelectedTraitDataType
        {
            get { return _selectedTraitDataType; }
            set
            {
                if (Set(ref _selectedTraitDataType, value))
                {
                    InvalidateCommands();
                }
            }
        }

        /// <summary>
        /// Yields the type that OK would save, or null when nothing is ready. In existing mode it
        /// returns the chosen type only if that type needs no configuration. In new mode, a type
        /// needing no configuration is returned on any screen. A type needing configuration is
        /// returned only on the configure screen, once SetupConfigureValueTypeScreen has stamped
        /// its DataType and ValueType onto Trait and every edit control is valid; an empty control
        /// set counts as valid.
        /// </summary>
        public TraitDataTypeViewModel ConfiguredDataType
        {
            get
            {
                if (ShowExisting)
                {
                    if (Existing.SelectedDataType != null && !Existing.SelectedDataType.RequiresConfiguration)
                    {
                        return Existing.SelectedDataType;
                    }
                    return null;
                }
                if (SelectedTraitDataType != null && !SelectedTraitDataType.RequiresConfiguration)
                {
                    return SelectedTraitDataType;
                }
                if (ShowConfiguration)
                {
                    // Detects a selection changed since the configure screen was set up: Trait
                    // still carries the old type pair, so the result is null.
                    if (Trait.DataType == SelectedTraitDataType?.DataType &&
                        Trait.ValueType == SelectedTraitDataType.ValueType)
                    {
                        if (EditControls != null && EditControls.All(c => c.IsValid))
                        {
                            return SelectedTraitDataType;
                        }
                    }
                }
                return null;
            }
        }

        string _traitAbbreviation;
        public string TraitAbbreviation
        {
            get { return _traitAbbreviation; }
            set
            {
                Set(ref _traitAbbreviation, value);
            }
        }

        public Trait Trait { get; }

        public FormTrait FormTrait { get; }

        IEnumerable<EditControlViewModel> _editControls;
        public IEnumerable<EditControlViewModel> EditControls
        {
            get { return _editControls; }
            set
            {
                Set(ref _editControls, value);
            }
        }

        /// <summary>
        /// Returns the first non-null control error in control order, or null when no controls are
        /// loaded or none reports an error.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                var controls = EditControls;
                if (controls == null) return null;
                return controls.Where(c => c.ErrorMessage != null).Select(c => c.ErrorMessage).FirstOrDefault();
            } 
        }

        /// <summary>
        /// Called after any change to state read by CanNavigateNext, CanSelectOk or ErrorMessage,
        /// so the buttons and the error text stay in step with the selection and the screen.
        /// </summary>
        public void InvalidateCommands()
        {
            RaiseCanNavigateNextChanged();
            RaiseCanSelectOkChanged();
            PreviousCommand?.RaiseCanExecuteChanged();
            RaisePropertyChanged(() => ErrorMessage);
        }

        /// <summary>
        /// Uses the type from whichever mode is active. With none selected it warns the user and
        /// returns early, leaving Trait and EditControls as they were. Otherwise it stamps the type
        /// pair onto Trait, which ConfiguredDataType later compares against, and loads the controls
        /// for that type.
        /// </summary>
        void SetupConfigureValueTypeScreen()
        {
            var dataType = ShowExisting ? Existing.SelectedDataType : SelectedTraitDataType;
            if (dataType == null)
            {
                UserNotification.SendWarning("Unable to configure", "Configuration Failed");
                return;
            }
            Trait.DataType = dataType.DataType;
            Trait.ValueType = dataType.ValueType;
            EditControls = EditControlViewModel.Load(this);
        }

        /// <summary>
        /// Whenever the filter is All, TraitDataTypes holds every master entry, set either in the
        /// constructor or by the rebuild below. Leaving All therefore only needs to remove the
        /// entries that lack the new category from the existing collection. For example, going from
        /// All to Text removes the Number and Decimal entries, which are tagged only Numeric and
        /// Standard. Any other change rebuilds a new collection from the master list, and the
        /// setter reports it.
        /// </summary>
        void InvalidateFilter(TraitDataTypeFilters currentFilter, TraitDataTypeFilters previous)
        {
            if (previous == TraitDataTypeFilters.All)
            {
                foreach (var dataType in masterTraitDataTypes)
                {
                    // The loop walks the master list while removing from the shown collection,
                    // which is a separate object, so the enumeration is not disturbed.
                    if (!dataType.Types.Contains(currentFilter))
                    {
                        TraitDataTypes.Remove(dataType);
                    }
                }
            }
            else
            {
                if (currentFilter == TraitDataTypeFilters.All)
                {
                    TraitDataTypes = new ObservableCollection<TraitDataTypeViewModel>(masterTraitDataTypes);
                    return;
                }
                var list = new List<TraitDataTypeViewModel>();
                foreach (var dataType in masterTraitDataTypes)
                {
                    if (dataType.Types.Contains(currentFilter))
                    {
                        list.Add(dataType);
                    }
                }
                TraitDataTypes = new ObservableCollection<TraitDataTypeViewModel>(list);
            }
        }

        /// <summary>
        /// Each DataType value is mapped to its own value-type enum, and every member is run
        /// through the matching CreateValueType overload; null results are dropped. An unmapped
        /// DataType throws, so every new member needs a case here. TraitGroup and Form contribute
        /// no entries, while String contributes five: Default, List, PickList, MultilineText and
        /// Checkboxes.
        /// </summary>
        List<TraitDataTypeViewModel> LoadTraitDataTypes()
        {
            var list = new List<TraitDataTypeViewModel>();
            foreach (var dataType in (DataType[])Enum.GetValues(typeof(DataType)))
            {
                IList<TraitDataTypeViewModel> types;
                switch (dataType)
                {
                    case DataType.String:
                        types = ToTraitDataTypeViewModels<StringValueTypes>(CreateValueType);
                        break;
                    case DataType.Number:
                        types = ToTraitDataTypeViewModels<NumberValueTypes>(CreateValueType);
                        break;
                    case DataType.Decimal:
                        types = ToTraitDataTypeViewModels<DecimalValueTypes>(CreateValueType);
                        break;
                    case DataType.Bool:
                        types = ToTraitDataTypeViewModels<BoolValueTypes>(CreateValueType);
                        break;
                    case DataType.DateTime:
                        types = ToTraitDataTypeViewModels<DateValueTypes>(CreateValueType);
                        break;
                    case DataType.Form:
                        types = ToTraitDataTypeViewModels<FormValueTypes>(CreateValueType);
                        break;
                    case DataType.FormData:
                        types = ToTraitDataTypeViewModels<FormDataValueTypes>(CreateValueType);
                        break;
                    case DataType.TraitGroup:
                        types = ToTraitDataTypeViewModels<TraitGroupValueTypes>(CreateValueType);
                        break;
                    case DataType.Blob:
                        types = ToTraitDataTypeViewModels<BlobValueTypes>(CreateValueType);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                list.AddRange(types);
            }
            
            // An ordinal compare sorts by character code, so uppercase names come before lowercase
            // ones, regardless of culture.
            list.Sort((v1, v2) => string.Compare(v1.Name, v2.Name, StringComparison.Ordinal));

            return list;
        }

        /// <summary>
        /// Members are listed in wizard order. Name is the enum's default value, so a new instance
        /// starts on the Name screen.
        /// </summary>
        public enum Screen
        {
            Name,
            DataType,
            ConfigureValueType,
        }

        /// <summary>
        /// All is a pseudo-category: no catalog entry is tagged with it, and selecting it restores
        /// the full master list. TypeFilterOptions offers all six values in this order.
        /// </summary>
        public enum TraitDataTypeFilters
        {
            All,
            Standard,
            Text,
            Numeric,
            Date,
            Advanced
        }

        /// <summary>
        /// Only Attachment produces an entry, tagged Advanced and Standard. Default is left out,
        /// and any value not listed throws, so new enum members must be handled here.
        /// </summary>
        TraitDataTypeViewModel CreateValueType(BlobValueTypes arg)
        {
            switch (arg)
            {
                case BlobValueTypes.Attachment:
                    return new TraitDataTypeViewModel(DataType.Blob, ReservedTraits.ToDisplayTypeName(arg), (int)arg, false,
                        TraitDataTypeFilters.Advanced, TraitDataTypeFilters.Standard)
                    {
                        Description = "A field that allows uploading attachments"
                    };
                case BlobValueTypes.Default:
                    return null;
                default:
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, null);
            }
        }

        /// <summary>
        /// Always returns null, so no trait-group types can be created from this wizard.
        /// </summary>
        TraitDataTypeViewModel CreateValueType(TraitGroupValueTypes arg)
        {
            return null;
        }

        /// <summary>
        /// Only Default produces an entry, a form-to-form relationship type. List is left out.
        /// </summary>
        TraitDataTypeViewModel CreateValueType(FormDataValueTypes arg)
        {
            switch (arg)
            {
                case FormDataValueTypes.Default:
                    return new TraitDataTypeViewModel(DataType.FormData, ReservedTraits.ToDisplayTypeName(arg), (int)arg, true,
                        TraitDataTypeFilters.Advanced, TraitDataTypeFilters.Standard)
                    {
                        Description = "A 1-to-1 relationship between forms"
                    };
                case FormDataValueTypes.List:
                    return null;
                default:
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, null);
            }
        }

        /// <summary>
        /// All three listed values return null, so form types never appear in the catalog; an
        /// unlisted value throws.
        /// </summary>
        TraitDataTypeViewModel CreateValueType(FormValueTypes arg)
        {
            switch (arg)
            {
                case FormValueTypes.Default:
                case FormValueTypes.List:
                case FormValueTypes.Catalog:
                    return null;
                default:
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, null);
            }
        }

        /// <summary>
        /// Only Default produces an entry, and it is the one entry tagged solely Date. The picker,
        /// list, range, timespan, stopwatch and alarm variants are left out.
        /// </summary>
        TraitDataTypeViewModel CreateValueType(DateValueTypes arg)
        {
            switch (arg)
            {
                case DateValueTypes.Default:
                    return new TraitDataTypeViewModel(DataType.DateTime, ReservedTraits.ToDisplayTypeName(arg), (int)arg, false,
                        TraitDataTypeFilters.Date)
                    {
                        Description = "A field that stores calendar dates"
                    };
                case DateValueTypes.DatePicker:
                    return null;
                case DateValueTypes.List:
                case DateValueTypes.DateRange:
                case DateValueTypes.Timespan:
                case DateValueTypes.Stopwatch:
                case DateValueTypes.Alarm:
                    return null;
                default:
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, null);
            }
        }

        /// <summary>
        /// The single Default value gives the two-option entry, filed under Text and Standard
        /// rather than under a category of its own.
        /// </summary>
        TraitDataTypeViewModel CreateValueType(BoolValueTypes arg)
        {
            switch (arg)
            {
                case BoolValueTypes.Default:
                    return new TraitDataTypeViewModel(DataType.Bool, ReservedTraits.ToDisplayTypeName(arg), (int)arg, true,
                        TraitDataTypeFilters.Text, TraitDataTypeFilters.Standard)
                    {
                        Description = "A field that allows the selection from 2 customizable options"
                    };
                default:
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, null);
            }
        }

        /// <summary>
        /// Default appears under both Numeric and Standard, while List appears only under Numeric.
        /// </summary>
        TraitDataTypeViewModel CreateValueType(DecimalValueTypes arg)
        {
            switch (arg)
            {
                case DecimalValueTypes.Default:
                    return new TraitDataTypeViewModel(DataType.Decimal, ReservedTraits.ToDisplayTypeName(arg), (int)arg, true,
                        TraitDataTypeFilters.Numeric, TraitDataTypeFilters.Standard)
                    {
                        Description = "A numeric entry field that supports decimal values"
                    };
                case DecimalValueTypes.List:
                    return new TraitDataTypeViewModel(DataType.Decimal, ReservedTraits.ToDisplayTypeName(arg), (int)arg, true,
                        TraitDataTypeFilters.Numeric)
                    {
                        Description = "A numeric entry that allows multiple decimal values"
                    };
                default:
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, null);
            }
        }

        /// <summary>
        /// Default and List mirror the decimal entries. Slider and Rating are left out.
        /// </summary>
        TraitDataTypeViewModel CreateValueType(NumberValueTypes arg)
        {
            switch (arg)
            {
                case NumberValueTypes.Default:
                    return new TraitDataTypeViewModel(DataType.Number, ReservedTraits.ToDisplayTypeName(arg), (int)arg, true,
                        TraitDataTypeFilters.Numeric, TraitDataTypeFilters.Standard)
                    {
                        Description = "A field that only allows entry of numeric integer values"
                    };
                case NumberValueTypes.List:
                    return new TraitDataTypeViewModel(DataType.Number, ReservedTraits.ToDisplayTypeName(arg), (int)arg, true,
                        TraitDataTypeFilters.Numeric)
                    {
                        Description = "A numeric entry that allows multiple integer values"
                    };
                case NumberValueTypes.Slider:
                    return null;
                case NumberValueTypes.Rating:
                    return null;
                default:
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, null);
            }
        }

        /// <summary>
        /// Five variants produce entries. Default and PickList appear under Standard as well as
        /// Text, and Checkboxes under both too, while List and MultilineText appear only under
        /// Text. The remaining six variants return null.
        /// </summary>
        TraitDataTypeViewModel CreateValueType(StringValueTypes arg)
        {
            switch (arg)
            {
                case StringValueTypes.Default:
                    return new TraitDataTypeViewModel(DataType.String, ReservedTraits.ToDisplayTypeName(arg), (int)arg, false,
                        TraitDataTypeFilters.Text, TraitDataTypeFilters.Standard)
                    {
                        Description = "A free form, single line, text input field"
                    };
                case StringValueTypes.List:
                    return new TraitDataTypeViewModel(DataType.String, ReservedTraits.ToDisplayTypeName(arg), (int)arg, false,
                        TraitDataTypeFilters.Text)
                    {
                        Description = "A text input field that allows multiple entries"
                    };
                case StringValueTypes.PickList:
                    return new TraitDataTypeViewModel(DataType.String, ReservedTraits.ToDisplayTypeName(arg), (int)arg, true,
                        TraitDataTypeFilters.Text, TraitDataTypeFilters.Standard)
                    {
                        Description = "A single select list with a configurable list of options"
                    };
                case StringValueTypes.MultilineText:
                    return new TraitDataTypeViewModel(DataType.String, ReservedTraits.ToDisplayTypeName(arg), (int)arg, false,
                        TraitDataTypeFilters.Text)
                    {
                        Description = "A multiline text field that allows input of longer text strings"
                    };
                case StringValueTypes.ImageAssetLocation:
                    return null;
                case StringValueTypes.Checkboxes:
                    return new TraitDataTypeViewModel(DataType.String, ReservedTraits.ToDisplayTypeName(arg), (int)arg, true, TraitDataTypeFilters.Standard, TraitDataTypeFilters.Text)
                    {
                        Description = "Check multiple values from a configurable list of options"
                    };
                case StringValueTypes.ImageAssetList:
                    return null;
                case StringValueTypes.FileLocation:
                    return null;
                case StringValueTypes.MultiSelectPickList:
                    return null;
                case StringValueTypes.Url:
                    return null;
                case StringValueTypes.ReadonlyText:
                    return null;
                case StringValueTypes.Combobox:
                    return null;
                default:
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, null);
            }
        }

        /// <summary>
        /// T must be an enum type, or Enum.GetValues throws. The factory runs twice for each
        /// accepted value, and the instance added is the one from the second call, not the one
        /// tested.
        /// </summary>
        List<TraitDataTypeViewModel> ToTraitDataTypeViewModels<T>(Func<T, TraitDataTypeViewModel> addAction)
        {
            var list = new List<TraitDataTypeViewModel>();
            foreach (var valueType in (T[])Enum.GetValues(typeof(T)))
            {
                if (addAction(valueType) != null)
                {
                    list.Add(addAction(valueType));
                }
            }
            return list;
        }

        /// <summary>
        /// Maps each screen to its step label. It runs from the constructor and on every screen
        /// change, and throws on an unknown screen.
        /// </summary>
        void InvalidateHelpText()
        {
            switch (CurrentScreen)
            {
                case Screen.Name:
                    CurrentScreenHelp = "Step 1: Name the field";
                    break;
                case Screen.DataType:
                    CurrentScreenHelp = "Step 2: Select type";
                    break;
                case Screen.ConfigureValueType:
                    CurrentScreenHelp = "Step 3: Configure field";
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// A null ConfiguredDataType blocks OK on every screen, and the Name screen never allows
        /// it. On the DataType screen, OK allows finishing without a configure step. On the
        /// configure screen, OK needs all controls to be valid, or no controls at all.
        /// </summary>
        protected override bool CanSelectOk()
        {
            if (ConfiguredDataType == null) return false;
            switch (CurrentScreen)
            {
                case Screen.Name:
                    return false;
                case Screen.DataType:
                    if (ShowExisting)
                    {
                        return Existing.SelectedDataType != null;
                    }
                    if (ShowNew)
                    {
                        return SelectedTraitDataType != null && !SelectedTraitDataType.RequiresConfiguration;
                    }
                    // Reached only if neither mode flag is set, which the inverse properties
                    // prevent; it falls through to false.
                    break;
                case Screen.ConfigureValueType:
                    if (EditControls != null)
                    {
                        return !EditControls.Any(c => !c.IsValid);
                    }
                    return true;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return false;
        }

        /// <summary>
        /// The readiness check is repeated because the command can run after state has changed. On
        /// the configure screen, ValidateValue runs on controls in order, and Any stops at the
        /// first invalid one, aborting the save. The later controls are not validated in that pass.
        /// </summary>
        protected override async void SelectOk()
        {
            if (ConfiguredDataType == null)
            {
                UserNotification.SendError("Could not save the configured field", "Add Field Failed");
                return;
            }
            if (EditControls != null && ShowConfiguration)
            {
                if (EditControls.Any(c =>
                {
                    c.ValidateValue();
                    return !c.IsValid;
                }))
                {
                    return;
                }
            }
            Logger.Info($"Creating new trait '{TraitName}' on the '{FormName}' form");
            var msg = ProgressMessage.Show();
            // Field values and control settings are written into the shared Trait, and then the
            // main save runs. The progress message is hidden after that save, before the
            // child-form copies, which run with no progress shown.
            await Task.Run(async () =>
            {
                Trait.Name = TraitName;
                Trait.Description = TraitDescription;
                Trait.Abbreviation = TraitAbbreviation;
                if (EditControls != null)
                {
                    // Control values are written back only on the configure screen, so a type
                    // finished straight from the DataType screen keeps its defaults.
                    if (ShowConfiguration)
                    {
                        foreach (var control in EditControls)
                        {
                            control.Update();
                        }
                    }
                }

                // The message in use at this point receives the saved FormTrait as its Result.
                var currentMsg = Message;
                var formTrait = await ConfiguredDataType.Save(Message.Form, Trait, FormTrait, Storage);
                currentMsg.Result = formTrait;
                msg.Hide();
                //save to child forms as well
                var forms = await Storage.GetChildForms(Message.Form, recurse: true);
                if (forms.Count > 0)
                {
                    Logger.Info($"Adding '{TraitName}' to all {forms.Count} '{FormName}' forms");
                    foreach (var form in forms)
                    {
                        var childFormTrait = FormTrait.New(Trait, form, false, false, metaData: FormTrait.MetaData);
                        await TraitDataTypeViewModel.SaveNewFormTrait(form, Trait, childFormTrait, Storage);
                    }
                }
            });
            // Runs only after the background work has finished, so the message is hidden only once
            // every save is done.
            Close();
        }

        /// <summary>
        /// Name needs a non-empty name. On DataType, existing mode never advances, because it
        /// finishes with OK. New mode advances only when the selected type requires configuration;
        /// with no selection it returns false. The configure screen is the last step.
        /// </summary>
        protected override bool CanNavigateNext()
        {
            switch (CurrentScreen)
            {
                case Screen.Name:
                    if (string.IsNullOrEmpty(TraitName))
                    {
                        return false;
                    }
                    return true;
                case Screen.DataType:
                    if (ShowExisting)
                    {
                        return false;
                    }
                    if (ShowNew)
                    {
                        if (SelectedTraitDataType != null)
                        {
                            return SelectedTraitDataType.RequiresConfiguration;
                        }
                        return SelectedTraitDataType != null;
                    }
                    break;
                case Screen.ConfigureValueType:
                    return false;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return false;
        }

        /// <summary>
        /// The configure screen has no next step and throws here; CanNavigateNext returns false
        /// there, which keeps the command disabled.
        /// </summary>
        protected override void NavigateNext()
        {
            switch (CurrentScreen)
            {
                case Screen.Name:
                    CurrentScreen = Screen.DataType;
                    break;
                case Screen.DataType:
                    CurrentScreen = Screen.ConfigureValueType;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The first screen has nothing before it; every other screen can step back one.
        /// </summary>
        bool CanGoPrevious()
        {
            if (CurrentScreen == Screen.Name) return false;
            return true;
        }

        /// <summary>
        /// Steps back exactly one screen, Configure to DataType or DataType to Name. The Name
        /// screen never reaches this method because CanGoPrevious rejects it.
        /// </summary>
        void MovePrevious()
        {
            if (CurrentScreen == Screen.ConfigureValueType)
            {
                CurrentScreen = Screen.DataType;
            }
            else
            {
                CurrentScreen = Screen.Name;
            }
        }

        /// <summary>
        /// Hides the hosting message if one was loaded. It serves both the Close command and the
        /// end of a successful save.
        /// </summary>
        void Close()
        {
            Message?.Hide();
        }

        /// <summary>
        /// Switching modes through ShowExisting also re-queries the commands and the selection
        /// flags.
        /// </summary>
        void ShowExistingTraitTemplates()
        {
            ShowExisting = true;
        }

        void ShowCreateNew()
        {
            ShowNew = true;
        }

        /// <summary>
        /// Must run before SelectOk, which reads Message.Form for the save and the child-form
        /// lookup. The existing-type list is refreshed on each load.
        /// </summary>
        public override void OnLoad(NewTraitMessage message)
        {
            Message = message;
            Existing.Load();
        }
    }
}
