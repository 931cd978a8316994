/*
 * Menu item for one trait on a form, tied to a FormData record and hosting a TraitDataViewModel
 * for entering its value. Load fetches the form trait, sets the item's text and description, then
 * creates the trait data view model and subscribes to its events. While Load runs, the next and
 * previous commands are replaced by a command that only logs, which blocks navigation. Save,
 * CanSave and Cleanup pass through to the trait data view model, with fallbacks when it has not
 * been created yet.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using JS;
using Mvvm.Core;
using LorroMex.Logging;
using Mvvm.Core.Notification;
using Secretariat.Core.Model;
using Secretariat.Core.ViewModel.Services;

namespace Secretariat.Core.ViewModel {
	public class FormTraitViewModel : ChildMenuItem<FormTrait>, ITraitDataHost {
		TraitDataViewModel _traitData;
		bool _loading;

		public new IFormDataHost Parent => (IFormDataHost) base.Parent;
		
		/// <summary>
		/// The form from the form data is used first, and the FormTrait's own form is the fallback.
		/// </summary>
		public Form Form => FormData.Form ?? FormTrait.Form;

		public Trait Trait => FormTrait.Trait;

		public bool Required => FormTrait.Required;

		public TraitDataViewModel TraitData {
			get => _traitData;
			set => Set(ref _traitData, value);
		}

		public LorroMex.Logging.ILogger Logger { get; }
		public IDataStorage Storage { get; }

		public FormTrait FormTrait => Key;
		public FormData FormData { get; }

		public ICommand NextCommand {
			get {
				// A new logging-only command is returned on each read until Load resets _loading.
				if (_loading) {
					return new RelayCommand(PreventNav);
				}

				return Parent?.NextCommand;
			}
		}

		void PreventNav() {
			Logger.Debug("Navigation is being prevented while view models are loading");
		}

		public ICommand PreviousCommand {
			get {
				if (_loading) {
					return new RelayCommand(PreventNav);
				}

				return Parent?.PreviousCommand;
			}
		}

		public void Invalidate() {
			Parent?.Invalidate();
		}

		public virtual bool SupportsDataEntry => true;

		public bool LoadDisplayTextOnly { get; set; }

		public IAppServiceContainer Services => Parent.App.Ioc;
		public IApplication App => Parent?.App;
		/// <summary>
		/// Fallback order: the trait's abbreviation, then a name override from the FormTrait, then
		/// the trait's name.
		/// </summary>
		public string Abbreviation => Trait?.Abbreviation ?? (FormTrait != null ? ReservedMetaData.GetNameOverride(FormTrait) : null) ?? Trait?.Name;

		/// <summary>
		/// An icon from the FormTrait's metadata wins over one from the trait; AppIcon.None is used
		/// when neither gives an icon.
		/// </summary>
		public AppIcon TraitIcon => (FormTrait.MetaData != null ? ReservedMetaData.GetIcon(FormTrait.MetaData) : null) ?? (Trait?.MetaData != null ? ReservedMetaData.GetIcon(Trait.MetaData) : null) ?? AppIcon.None;

		public bool HasIcon => TraitIcon != AppIcon.None;

		/// <summary>
		/// Items at odd positions alternate, so index 3 gives 3 % 2 == 1, which is true. A missing
		/// parent or list gives null, and a missing item gives -1 % 2 == -1, so both give false.
		/// </summary>
		public bool AlternateBackground => (Parent?.FormTraits?.IndexOf(this) % 2) == 1;

		public FormTraitViewModel(FormTrait formTrait, FormData formData, IDataStorage storage, ILogger logger, IFormDataHost parent = null) : base(parent, formTrait, ReservedFormTrait.GetTraitName(formTrait)) {
			Storage = storage;
			Logger = logger;
			FormData = formData;
		}

		public async Task Load(bool createTraitData = true, TraitData existing = null) {
			// The finally block resets this flag even if fetching or loading throws.
			_loading = true;
			try {
				var measure = WorkingMessage.Send(this);
				await ReservedFormTrait.Fetch(FormTrait, Storage);

				Text = ReservedFormTrait.GetTraitName(FormTrait);
				Description = FormTrait.Trait.Description ?? FormTrait.Trait.Name;

				Logger.Debug($"Loading {Text} after {measure.Elapsed.TotalMilliseconds}");

				// When this is false, any existing TraitData is left untouched. Handlers are
				// attached only after LoadAsync has completed.
				if (createTraitData) {
					TraitData = TraitDataViewModel.Create(this, FormTrait.Trait, existing);
					await TraitData.LoadAsync();
					TraitData.PropertyChanged += OnTraitDataPropertyChanged;
					TraitData.Selected += OnTraitDataSelected;
				}

				measure.Hide();
			}
			finally {
				_loading = false;
			}
		}

		private void OnTraitDataSelected(object sender, EventArgs e) {
			// This selects the menu item when its trait data is selected, unless the item is
			// already selected.
			if (!IsSelected) {
				SelectedCommand.Execute(null);
			}
		}

		private void OnTraitDataPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
			// Only DisplayValue changes are passed on, raised as a change of TraitData so bindings
			// refresh.
			if (e.PropertyName.Equals(nameof(TraitData.DisplayValue))) {
				RaisePropertyChanged(nameof(TraitData));
			}
		}

		protected override void OnItemSelect() {
			base.OnItemSelect();

			TraitData?.OnSelected();
		}

		public async Task Save() {
			if (TraitData != null) {
				await TraitData.Save();
				return;
			}

			// Without trait data, this logs and shows an error toast instead of throwing.
			Logger.Error("Trait data was not loaded when save was called");
			ToastNotification.SendError("Error saving " + FormTrait?.Trait?.Name, "Error saving");
		}
		
		public bool CanSave(out string reason) {
			// TraitData is still null until Load has created it.
			if (TraitData == null) {
				reason = "Form is still loading";
				return false;
			}

			return TraitData.CanSave(out reason);
		}

		public override void Cleanup() {
			base.Cleanup();
			TraitData?.Cleanup();
		}
	}
}
