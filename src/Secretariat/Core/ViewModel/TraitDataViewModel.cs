/*
 * Base view model for one trait's data value in a form. It holds the display string, read-only and
 * raw-edit flags, focus and selection state, and keypad commands that pass navigation to the host.
 * The constructor binds it to an ITraitDataHost and, when that host is a FormTraitViewModel,
 * listens for the host's selection changes. LoadAsync must run before edits are counted in
 * HasChangesAfterLoad. Static factories build a host and pick a concrete subclass from the trait's
 * DataType, while saving is left to subclasses through Save and CommitSaveData.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using LorroMex;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Newtonsoft.Json;
using Secretariat.Core.Data;
using Secretariat.Core.Model;
using Secretariat.Core.Services;

namespace Secretariat.Core.ViewModel
{
    public abstract class TraitDataViewModel : ViewModelBase, ITraitDataViewModel
    {
        /// <summary>
        /// Marker shown for a skipped trait: the DisplayValue setter puts it in place of null when
        /// TraitData.IsSkipped is true, and Skip writes it when the display is empty.
        /// </summary>
        public const string SkipDisplay = "Ø";
        private bool _allowRawEdit;
        private string _displayValue;
        private TraitDataDisplayValue[] _displayValues;
        private bool _hasChangesAfterLoad;
        private InputScope? _inputScope;
        private bool _readOnly;
        private AppIcon? _traitIcon;
        private IList<MenuItem> _keys;
        private RelayCommand _skipCommand;
        private RelayCommand _clearCommand;
        private RelayCommand _backSpaceCommand;
        private bool _isValid = true;
        private bool _isFocused;

        public abstract Task Save();

        protected internal abstract bool CommitSaveData();

        protected TraitDataViewModel(ITraitDataHost parent, Trait trait, TraitData traitData)
        {
            // A parent is mandatory, while trait and traitData only have to not both be null.
            Parent = parent ?? throw new ArgumentNullException();

            if (trait == null && traitData == null)
            {
                throw new ArgumentNullException();
            }

            Trait = trait;
            TraitData = traitData;

            // The second argument is MvvmLight's keepTargetAlive, so the command holds its GoNext
            // target weakly.
            NextCommand = new RelayCommand(GoNext, false);

            InputScope = ReservedMetaData.GetInputScope(trait);
            // The trait is attached only when the data has neither a Trait reference nor a
            // TraitId, so existing links are not overwritten.
            if (traitData.Trait == null && traitData.TraitId == null)
            {
                traitData.Trait = trait;
            }

            // Subscribing here lets IsSelected, which reads the parent's flag, raise its own
            // change notice through OnParentPropertyChanged.
            if (Parent is FormTraitViewModel parentModel)
            {
                parentModel.PropertyChanged += OnParentPropertyChanged;
            }
        }

        protected internal virtual void MarkForDelete()
        {
            MarkForDelete(true);
        }

        protected internal virtual void MarkForDelete(bool delete)
        {
            MarkedForDelete = delete;
        }

        protected internal bool MarkedForDelete { get; private set; }

        public bool ExistsInDatabase { get; protected internal set; }

        public virtual bool IsValid
        {
            get { return _isValid; }
            set { Set(ref _isValid, value); }
        }

        public bool HasChangesAfterLoad
        {
            // Reads false until IsLoaded is set, even if the backing flag was set earlier.
            get => IsLoaded && _hasChangesAfterLoad;
            protected internal set => _hasChangesAfterLoad = value;
        }

        public bool IsLoaded { get; protected set; }

        public bool IsEditable => !ReadOnly;

        protected string CurrentDisplayValue => _displayValue;

        private bool CanSkip()
        {
            // Skipping is refused only for required form traits; a missing parent or form trait
            // allows it.
            if (Parent?.FormTrait?.Required == true)
            {
                return false;
            }

            return true;
        }

        public RelayCommand NextCommand { get; }
        public bool AutoComputed { get; set; }

        public event EventHandler Focused;

        public bool IsFocused
        {
            get => _isFocused;
            set
            {
                Set(ref _isFocused, value);
                // Focused is raised on every assignment of true, even when the value was already
                // true.
                if (value)
                {
                    Focused?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool ReadOnly
        {
            get => _readOnly;
            set
            {
                if (Set(ref _readOnly, value))
                {
                    // IsEditable is derived from ReadOnly and has no setter, so its notice is
                    // raised here.
                    this.RaisePropertyChanged(() => IsEditable);
                }
            }
        }

        public virtual bool IsMultiline => false;

        public string InputScopeName => InputScope?.ToString();

        public InputScope? InputScope
        {
            get => _inputScope;
            set => Set(ref _inputScope, value);
        }

        public Trait Trait { get; }

        public FormTrait FormTrait => Parent.FormTrait;
        public TraitData TraitData { get; protected set; }


        public IDataStorage Storage => Parent.Storage;
        public IApplication App => Parent.App;

        public string DisplayValue
        {
            // A subclass's custom value wins; when it returns null the stored string is shown.
            get { return GetCustomDisplayValue() ?? _displayValue; }
            set
            {
                // Clearing a skipped datum keeps the skip marker instead of an empty display.
                if (value == null && TraitData.IsSkipped == true)
                {
                    value = SkipDisplay;
                }

                var previous = _displayValue;
                // The hook, parent invalidation and change flag run only on a real change; values
                // set before IsLoaded are not counted as edits.
                if (Set(ref _displayValue, value))
                {
                    OnDisplayValueChanged(previous, value);
                    Parent.Invalidate();

                    if (IsLoaded)
                    {
                        HasChangesAfterLoad = true;
                    }
                }
            }
        }

        public string InvalidDisplayValues { get; set; }

        public ITraitDataHost Parent { get; }

        /// <summary>
        /// Without a parent logger a new DebugLogger is made on each access.
        /// </summary>
        public ILogger Logger => Parent?.Logger ?? new DebugLogger();

        public virtual AppIcon TraitIcon
        {
            // The icon from metadata is cached once found; when metadata yields none, nothing is
            // cached and Question is returned, so the lookup repeats on the next read.
            get { return _traitIcon ?? (_traitIcon = ReservedMetaData.GetIcon(Trait.MetaData)) ?? AppIcon.Question; }
            set { Set(ref _traitIcon, value); }
        }

        /// <summary>
        /// The icon counts only after TraitIcon has been read or set once and is not the Question
        /// fallback.
        /// </summary>
        public virtual bool HasIcon => _traitIcon.HasValue && TraitIcon != AppIcon.Question;

        public bool AllowRawEdit
        {
            get { return _allowRawEdit; }
            set
            {
                if (Set(ref _allowRawEdit, value))
                {
                    RaisePropertyChanged(nameof(PreventDirectEdit));
                }
            }
        }

        public bool PreventDirectEdit
        {
            get
            {
                // True when raw editing is off or the view model is read-only. The setter only
                // changes AllowRawEdit, so setting false on a read-only instance still reads true.
                return !AllowRawEdit || ReadOnly;
            }
            set
            {
                AllowRawEdit = !value;
            }
        }

        /// <summary>
        /// Defaults to a single entry built once with null arguments; subclasses override for
        /// several values.
        /// </summary>
        public virtual IReadOnlyList<TraitDataDisplayValue> DisplayValues => _displayValues ?? (_displayValues = new[] { new TraitDataDisplayValue(this, null, null) });

        public bool IsSelected
        {
            get
            {
                if (Parent is FormTraitViewModel formTraitViewModel)
                {
                    return formTraitViewModel.IsSelected;
                }

                return false;
            }
        }

        public IList<MenuItem> Keys
        {
            get
            {
                return _keys;
            }
            set
            {
                Set(ref _keys, value);
            }
        }

        /// <summary>
        /// Commands are created lazily on first access; SkipCommand uses CanSkip as its can-execute
        /// check.
        /// </summary>
        public RelayCommand SkipCommand => _skipCommand ?? (_skipCommand = new RelayCommand(Skip, CanSkip, false));

        public RelayCommand ClearCommand => _clearCommand ?? (_clearCommand = new RelayCommand(Clear));

        public RelayCommand BackSpaceCommand => _backSpaceCommand ?? (_backSpaceCommand = new RelayCommand(BackSpace));

        private void BackSpace()
        {
            OnBackSpace();
        }

        protected virtual void Clear()
        {
            OnDeleteKey();
        }

        /// <summary>
        /// Returns whether the key was handled; navigation keys report true even when the parent
        /// lacks that command.
        /// </summary>
        public virtual bool HandleNumPadKey(NumPadKey key)
        {
            switch (key)
            {
                case NumPadKey.Prev:
                    Parent.PreviousCommand?.Execute(null);

                    return true;
                case NumPadKey.Skip:
                    Skip();
                    return true;
                case NumPadKey.Enter:
                case NumPadKey.Next:
                    Parent.NextCommand?.Execute(null);

                    return true;
                case NumPadKey.Delete:
                    return OnDeleteKey();
                case NumPadKey.BackSpace:
                    return OnBackSpace();
                default:
                    return false;
            }
        }

        protected virtual void Skip()
        {
            // An existing value is kept, and the marker fills only an empty display before moving
            // on; IsSkipped is not changed here.
            if (string.IsNullOrEmpty(DisplayValue))
            {
                DisplayValue = SkipDisplay;
            }

            Parent.NextCommand?.Execute(null);
        }

        private void OnParentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the parent's IsSelected change is relayed, because IsSelected here is read from
            // the parent.
            if (e.PropertyName.Equals("IsSelected"))
            {
                RaisePropertyChanged("IsSelected");
            }
        }

        public void SkipLoad()
        {
            // Marks the instance loaded without running the compute functions.
            IsLoaded = true;
        }

        public virtual async Task LoadAsync()
        {
            if (IsLoaded)
            {
                Logger.Warn($"Trait data {Trait.Name} was already loaded previously");
            }

            // Compute functions run only for data without an Id, and their result is kept in
            // AutoComputed.
            if (TraitData.Id == null)
            {
                AutoComputed = await ComputedFromFunctions.ExecuteComputeFromFunction(this);
            }

            IsLoaded = true;
            // Cleared after loading so that values set during load do not count as user changes.
            HasChangesAfterLoad = false;
        }

        protected virtual string GetCustomDisplayValue()
        {
            return null;
        }

        protected virtual void OnDisplayValueChanged(string previous, string value)
        {
        }

        protected virtual bool OnBackSpace()
        {
            return OnBackSpace(this);
        }

        /// <summary>
        /// Drops the last character and syncs the typed value: for a number model "123" becomes
        /// "12" and Value 12, while "7" becomes "" and, since "" fails int.TryParse, Value null. An
        /// empty display leaves value null. List models first trim their own display, then repeat
        /// this on their last element and return that result.
        /// </summary>
        private static bool OnBackSpace(ITraitDataViewModel traitData)
        {
            string value = null;
            if (!string.IsNullOrEmpty(traitData.DisplayValue))
            {
                value = traitData.DisplayValue =
                    traitData.DisplayValue.Substring(0, traitData.DisplayValue.Length - 1);
            }
            switch (traitData)
            {
                case RatingTraitDataViewModel model when int.TryParse(value, out var number):
                    model.Value = number;
                    break;
                case RatingTraitDataViewModel model:
                    model.Value = null;
                    break;
                case NumberTraitDataViewModel model when int.TryParse(value, out var number):
                    model.Value = number;
                    break;
                case NumberTraitDataViewModel model:
                    model.Value = null;
                    break;
                case NumberListTraitDataViewModel model:
                    return OnBackSpace(model.Values.Last());
                case StringListTraitDataViewModel model:
                    return OnBackSpace(model.Values.Last());
                default:
                    // Reassigns the trimmed text, or null when the display was already empty,
                    // which the setter turns into the skip marker for skipped data.
                    traitData.DisplayValue = value; 
                    break;
            }

            return true;
        }

        protected virtual bool OnDeleteKey()
        {
            // Runs while IsSkipped may still be true, so a skipped datum's display becomes
            // SkipDisplay through the setter before the flag is cleared below.
            DisplayValue = null;
            switch (this)
            {
                // Numeric models also reset their typed Value so it does not keep the old number.
                case RatingTraitDataViewModel model:
                    model.Value = null;
                    break;
                case NumberTraitDataViewModel model:
                    model.Value = null;
                    break;
                default:
                    DisplayValue = null;
                    break;
            }

            if (TraitData?.IsSkipped == true)
            {
                TraitData.IsSkipped = false;
            }
            return true;
        }

        protected virtual void GoNext()
        {
            // Without a parent next command there is nothing to advance to, so this is only
            // logged.
            if (Parent?.NextCommand == null)
            {
                Logger.Debug("No parent to advance next on " + Trait?.Name);
                return;
            }

            // Advancing is ignored until LoadAsync or SkipLoad has marked the instance loaded.
            if (!IsLoaded)
            {
                return;
            }

            Parent.NextCommand.Execute(null);
        }

        public static async Task<string> GetDisplayValue(Trait trait, TraitData data, IApplication app)
        {
            // Builds a temporary view model with its own host, loads it on the thread pool, reads
            // the display string and cleans it up. It returns null for data types that have no
            // view model.
            var vm = Create(trait, data, app);
            if (vm == null)
            {
                return null;
            }

            await Task.Run(async () => await vm.LoadAsync());
            var result = vm.DisplayValue;
            vm.Cleanup();
            return result;
        }

        public static TraitDataViewModel Create(Trait trait, TraitData data, IApplication app, FormTrait formTrait = null, FormData formData = null, bool loadDisplayTextOnly = true)
        {
            // The host is made first, then the view model, and host.TraitData is set afterward so
            // host and view model refer to each other.
            var host = CreateTraitDataHost(trait, data, app, formTrait, formData, loadDisplayTextOnly);

            var result = Create(host, trait, data);
            host.TraitData = result;

            return result;
        }

        public static TraitDataHost CreateTraitDataHost(Trait trait, TraitData data, IApplication app, FormTrait formTrait = null, FormData formData = null,
            bool loadDisplayTextOnly = true)
        {
            // Without a given FormTrait, one is built from the data's form data and the trait; a
            // missing FormData gets only the data's FormDataId.
            var ft = formTrait ?? new FormTrait
            {
                Form = data.FormData?.Form,
                FormId = data.FormData?.FormId,
                Trait = trait,
                TraitId = trait.Id
            };
            var fd = formData ?? new FormData
            {
                Id = data.FormDataId
            };
            return new TraitDataHost(ft, fd, app, loadDisplayTextOnly);
        }

        public static TraitDataViewModel Create(ITraitDataHost parent, Trait trait, TraitData data = null)
        {

            // The subclass is chosen by DataType. Given data must be the matching TraitData
            // subtype or the cast throws InvalidCastException; null data gets a fresh instance
            // bound to the host's FormData and the trait.
            switch (trait.DataType)
            {
                case DataType.String:
                    return StringTraitDataViewModel.Create(parent, trait, (StringTraitData)data ?? CreateTraitData(new StringTraitData(), parent, trait));
                case DataType.Number:
                    return NumberTraitDataViewModel.Create(parent, trait, (NumberTraitData)data ?? CreateTraitData(new NumberTraitData(), parent, trait));

                case DataType.Decimal:
                    return DecimalTraitDataViewModel.Create(parent, trait, (DecimalTraitData)data ?? CreateTraitData(new DecimalTraitData(), parent, trait));
                case DataType.Bool:
                    return new BoolTraitDataViewModel(parent, trait, (BoolTraitData)data ?? CreateTraitData(new BoolTraitData(), parent, trait));
                case DataType.DateTime:
                    return DateTimeTraitDataViewModel.Create(parent, trait, (DateTimeTraitData)data ?? CreateTraitData(new DateTimeTraitData(), parent, trait));
                case DataType.Form:
                    return FormTraitDataViewModel.Create(parent, trait, (FormTraitData)data ?? CreateTraitData(new FormTraitData(), parent, trait));
                case DataType.FormData:
                    return FormDataTraitDataViewModel.Create(parent, trait, (FormDataTraitData)data ?? CreateTraitData(new FormDataTraitData(), parent, trait));
                // Only attachment blobs have a view model, and they take the cache manager and
                // thumbnail service from the app's container.
                case DataType.Blob when (BlobValueTypes?)trait.ValueType == BlobValueTypes.Attachment:
                    return new AttachmentListTraitDataViewModel(parent, trait, (BlobTraitData)data ?? CreateTraitData(new BlobTraitData(), parent, trait), parent.App.Ioc.Get<ICloudCacheManager>(), parent.App.Ioc.Get<IThumbnailService>());
                case DataType.Blob:
                case DataType.TraitGroup:
                    // Other blobs and trait groups show a warning toast and yield no view model,
                    // so callers must handle null.
                    ToastNotification.SendWarning(
                        $"TODO - data view model for {trait.Name} - {trait.DataType}",
                        $"TODO - {trait.Name} {trait.DataType}");
                    return null;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private static T CreateTraitData<T>(T traitData, ITraitDataHost host, Trait trait) where T : TraitData
        {
            // The host may be null, in which case FormData is left null.
            traitData.FormData = host?.FormData;
            traitData.Trait = trait;
            return traitData;
        }

        public virtual bool OnAdvanceInput(string input)
        {
            // The input text is ignored; advancing depends only on the parent having a next
            // command.
            if (Parent.NextCommand != null)
            {
                Parent.NextCommand.Execute(null);
                return true;
            }

            return false;
        }

        public virtual bool OnMovePrevious(string type)
        {
            // Multiline editors never move to the previous trait here, and false reports the key
            // as unhandled.
            if (IsMultiline)
            {
                return false;
            }

            if (Parent.PreviousCommand != null)
            {
                Parent.PreviousCommand.Execute(null);
                return true;
            }

            return false;
        }

        public virtual void OnSelected()
        {
            // Listeners are told first, then the parent is asked to select itself if it is not
            // already selected.
            Selected?.Invoke(this, EventArgs.Empty);
            if (IsSelected == false)
            {
                if (Parent is FormTraitViewModel parent)
                {
                    parent.SelectedCommand.Execute(null);
                }
            }
        }

        public event EventHandler Selected;

        public virtual bool CanSave(out string reason)
        {
            // The required check comes first: a required trait showing "  " fails with "<name> is
            // required". The skip marker is not whitespace, so a skipped required value passes
            // this check.
            if (FormTrait.Required && string.IsNullOrWhiteSpace(DisplayValue))
            {
                reason = $"{Trait.Name} is required";
                return false;
            }

            if (!IsValid)
            {
                reason = $"{Trait.Name} data '{DisplayValue}' is invalid";
                return false;
            }

            reason = null;
            return true;
        }
    }
}
