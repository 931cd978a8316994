/*
 * Wraps a TraitDataViewModel so its DisplayValue can be read and written through optional
 * delegates, falling back to the wrapped model when a delegate is null. It also relays the model's
 * DisplayValue change notifications as its own. Focus requests go out through an event, and are
 * remembered in a flag when nobody is subscribed.
 */
using System;
 using System.ComponentModel;
 using GalaSoft.MvvmLight;

namespace Secretariat.Core.ViewModel
{
    public class TraitDataDisplayValue : ViewModelBase
    {
        private readonly Func<string> _getDisplayFunc;
        private readonly Action<string> _setFunc;

        public TraitDataDisplayValue(TraitDataViewModel traitDataViewModel, Func<string> getDisplayFunc = null, Action<string> setFunc = null)
        {
            _getDisplayFunc = getDisplayFunc;
            _setFunc = setFunc;
            TraitData = traitDataViewModel;

            TraitData.PropertyChanged += OnPropertyChanged;
        }

        public TraitDataViewModel TraitData { get; }

        public string DisplayValue
        {
            // Each delegate is checked separately, so a wrapper given only a getter still writes
            // to TraitData.
            get => _getDisplayFunc == null ? TraitData.DisplayValue : _getDisplayFunc();
            set
            {
                if( _setFunc != null ) _setFunc( value ); else TraitData.DisplayValue = value;
                RaisePropertyChanged( nameof( DisplayValue ) );
            }
        }

        public bool PendingFocusRequest { get; set; }

        private void OnPropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            if( e.PropertyName.Equals( nameof( DisplayValue ) ) )
            {
                RaisePropertyChanged( nameof( DisplayValue ) );
            }
        }

        public event EventHandler FocusRequested;

        public virtual void RaiseFocusRequest()
        {
            // With no subscriber the request is recorded in PendingFocusRequest instead of being
            // lost. The event still fires whenever there are handlers.
            if( FocusRequested == null ) PendingFocusRequest = true;
            FocusRequested?.Invoke( this, EventArgs.Empty );
        }
    }
}
