/*
 * Drives a screen for filtering on one form trait. The TraitFilterMessage that shows the screen is
 * passed to OnLoad, which stores it, sets the header, builds a filter control chosen by the
 * trait's data type and value type, and then loads the trait icon asynchronously. The Apply
 * command is enabled only while the filter control reports IsValid, and that state is re-checked
 * on the UI thread whenever it changes. Applying writes the control's filters into the message's
 * AppliedFilters for the sender to read, and both Apply and Close hide the screen through the
 * message.
 */
using System;
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;
using System.ComponentModel;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using System.Collections.Generic;
using Mvvm.Core.Notification;
using LorroMex.Logging;

namespace Secretariat.Core.ViewModel.Filtering
{
	public class TraitFilterViewModel
		: ScreenViewModel<TraitFilterMessage>
	{
		private RelayCommand _applyCommand;
		private RelayCommand _closeCommand;
		private TraitFilterControlViewModel _filterControls;
		private string _headerText;
		private AppIcon _traitIcon;


		public TraitFilterViewModel( IDataStorage storage, IApplication app, ILogger logger )
		{
			Storage = storage;
			App = app;
			Logger = logger;
		}

		public IDataStorage Storage { get; }

		public IApplication App { get; }

		public ILogger Logger { get; }

		public TraitFilterMessage Message { get; private set; }

		/// <summary>
		/// FormTrait and Trait are read from the stored message, so they are null until OnLoad has
		/// run.
		/// </summary>
		public FormTrait FormTrait => Message?.FormTrait;

		public Trait Trait => FormTrait?.Trait;

		public RelayCommand CloseCommand => _closeCommand ??
		                                    (_closeCommand = new RelayCommand( Close ));

		public AppIcon TraitIcon
		{
			get => _traitIcon;
			set => Set( ref _traitIcon, value );
		}

		public string HeaderText
		{
			get => _headerText;
			set => Set( ref _headerText, value );
		}

		public RelayCommand ApplyCommand => _applyCommand ??
			( _applyCommand = new RelayCommand( Apply, CanApply ) );

		public TraitFilterControlViewModel FilterControl
		{
			get => _filterControls;
			set => Set( ref _filterControls, value );
		}

		/// <summary>
		/// Picks the icon from the first source that has one: the form trait's metadata, then the
		/// trait's metadata, then, for FormData traits, the form the trait refers to. If none of
		/// these has an icon, it returns AppIcon.None.
		/// </summary>
		private async Task<AppIcon> FetchTraitIcon()
		{
			if( FormTrait == null )
				return AppIcon.None;

			var icon = ReservedMetaData.GetIcon( FormTrait.MetaData ) ??
				( Trait.MetaData == null ? (AppIcon?)null : ReservedMetaData.GetIcon( Trait.MetaData ) );

			if( icon != null )
				return icon.Value;

			if( Trait.DataType == DataType.FormData )
			{
				var formId = ReservedMetaData.GetFormDataTraitFormId( FormTrait );
				if( formId != null )
				{
					// Runs the storage lookup and icon lookup on the thread pool, then resumes
					// here with the result.
					return await System.Threading.Tasks.Task.Run(
						async () => ReservedForms.GetIcon( await Storage.LookupAsync<Form>( formId ) ) );
				}
			}

			return AppIcon.None;
		}

		private bool CanApply()
		{
			// FilterControl must exist. OnLoad always assigns one, because every
			// CreateFilterControl path returns a control.
			return FilterControl.IsValid;
		}

		/// <summary>
		/// If building the filters fails, the error is logged and shown as a toast. The screen
		/// still closes, and AppliedFilters keeps its earlier value.
		/// </summary>
		private void Apply()
		{
			try
			{
				Message.AppliedFilters = FilterControl.GetTraitFilters();
			}
			catch( Exception ex )
			{
				Logger.Error( ex.Message );
				ToastNotification.SendError( ex.Message, "Failed to Filter" );
			}

			Close();
		}

		/// <summary>
		/// The order matters. Message is stored first because FormTrait and Trait derive from it.
		/// The icon is awaited last, so the header and filter control are set before the method
		/// yields.
		/// </summary>
		public async override void OnLoad( TraitFilterMessage message )
		{
			Message = message;

			HeaderText = ReservedFormTrait.GetTraitName( FormTrait );

			FilterControl = CreateFilterControl();
			if( FilterControl != null )
				FilterControl.PropertyChanged += OnFilterControlPropertyChanged;

			TraitIcon = await FetchTraitIcon();
		}

		private void OnFilterControlPropertyChanged( object sender, PropertyChangedEventArgs e )
		{
			if( e.PropertyName.Equals( nameof( FilterControl.IsValid ) ) )
			{
				// Marshals to the UI thread so the Apply button re-queries CanApply whenever the
				// control's validity changes.
				App.BeginInvokeOnUI( () => ApplyCommand.RaiseCanExecuteChanged() );
			}
		}

		/// <summary>
		/// Chooses the control by data type. Blob and any unlisted data type get the generic
		/// control.
		/// </summary>
		private TraitFilterControlViewModel CreateFilterControl()
		{
			switch( Trait.DataType )
			{
			case DataType.String:
				return CreateStringFilterControl();

			case DataType.Number:
				return CreateNumberFilterControl();

			case DataType.Decimal:
				return CreateDecimalFilterControl();

			case DataType.Bool:
				return CreateBoolFilterControl();

			case DataType.DateTime:
				return CreateDateTimeFilterControl();

			case DataType.FormData:
				return CreateFormDataFilterControl();

			case DataType.Blob:
				return new GenericTraitFilterControl( this );
			}

			return new GenericTraitFilterControl( this );
		}

		private TraitFilterControlViewModel CreateFormDataFilterControl()
		{
			// Casts the untyped ValueType to a nullable enum. A null value is treated like Default
			// here.
			var valueType = (FormDataValueTypes?)Trait.ValueType;

			switch( valueType )
			{
			case null:
			case FormDataValueTypes.Default:
			case FormDataValueTypes.List:
				return new FormDataTraitFilterControl( this );

			default:
				UserNotification.SendWarning(
					"Unsupported FormData trait value type",
					"Not Supported" );

				return new GenericTraitFilterControl( this );
			}
		}

		/// <summary>
		/// Default, Timespan, DatePicker and DateRange all use the date control. Any other value
		/// type shows a warning and falls back to the generic control.
		/// </summary>
		private TraitFilterControlViewModel CreateDateTimeFilterControl()
		{
			var valueType = (DateValueTypes?)Trait.ValueType;

			switch( valueType )
			{
			case null:
			case DateValueTypes.Default:
			case DateValueTypes.Timespan:
			case DateValueTypes.DatePicker:
			case DateValueTypes.DateRange:
				return new DateTraitFilterControl( this );
			}

			UserNotification.SendWarning(
				"Unsupported DateTime trait value type",
				"Not Supported" );

			return new GenericTraitFilterControl( this );
		}

		private TraitFilterControlViewModel CreateBoolFilterControl()
		{
			var valueType = (BoolValueTypes?)Trait.ValueType;

			switch( valueType )
			{
			case null:
			case BoolValueTypes.Default:
				return new BoolTraitFilterControl( this );
			}

			UserNotification.SendWarning(
				"Unsupported Bool trait value type",
				"Not Supported" );

			return new GenericTraitFilterControl( this );
		}

		/// <summary>
		/// Unlike the other data types, null is not listed here. Both a null value type and an
		/// unknown one show the warning and still return a number control. For example, a Decimal
		/// trait with no ValueType warns and then gets a NumberTraitFilterControl.
		/// </summary>
		private TraitFilterControlViewModel CreateDecimalFilterControl()
		{
			var valueType = (DecimalValueTypes?)Trait.ValueType;

			switch( valueType )
			{
			case DecimalValueTypes.Default:
			case DecimalValueTypes.List:
				return new NumberTraitFilterControl( this );
			}

			UserNotification.SendWarning(
				"Unsupported Decimal trait value type",
				"Not Supported" );

			return new NumberTraitFilterControl( this );
		}

		/// <summary>
		/// A Number trait with ValueType Rating gets a NumberTraitFilterControl. An unlisted value
		/// type warns and gets the generic control.
		/// </summary>
		private TraitFilterControlViewModel CreateNumberFilterControl()
		{
			var valueType = (NumberValueTypes?)Trait.ValueType;

			switch( valueType )
			{
			case null:
			case NumberValueTypes.Default:
			case NumberValueTypes.Slider:
			case NumberValueTypes.List:
			case NumberValueTypes.Rating:
				return new NumberTraitFilterControl( this );
			}

			UserNotification.SendWarning(
				"Unsupported Number trait value type",
				"Not Supported" );

			return new GenericTraitFilterControl( this );
		}

		/// <summary>
		/// Groups string value types three ways: free text gets a text control, asset, file and URL
		/// types get the generic control, and choice types get a selectable-text control. An
		/// unrecognized value type warns and still gets a text control.
		/// </summary>
		private TraitFilterControlViewModel CreateStringFilterControl()
		{
			var valueType = (StringValueTypes?)Trait.ValueType;

			switch( valueType )
			{
			// text
			case null:
			case StringValueTypes.Default:
			case StringValueTypes.List:
			case StringValueTypes.MultilineText:
			case StringValueTypes.ReadonlyText:
				return new TextTraitFilterControl( this );

			// unfilterable types
			case StringValueTypes.ImageAssetLocation:
			case StringValueTypes.ImageAssetList:
			case StringValueTypes.FileLocation:
			case StringValueTypes.Url:
				return new GenericTraitFilterControl( this );

			case StringValueTypes.PickList:
			case StringValueTypes.MultiSelectPickList:
			case StringValueTypes.Combobox:
			case StringValueTypes.Checkboxes:
				return new SelectableTextFilterControl( this );
			}

			UserNotification.SendWarning(
				"Unsupported string trait value type",
				"Not Supported" );

			return new TextTraitFilterControl( this );
		}

		/// <summary>
		/// Used both by CloseCommand and at the end of Apply. It hides the screen through the
		/// message that showed it.
		/// </summary>
		private void Close()
		{
			Message.Hide();
		}
	}
}
