/*
 * Gives a trait's data view one object that holds its form, trait, logger, storage and services,
 * all taken from the application's container at construction. It also carries Next, Previous and
 * Invalidate signals, which it only raises as events for listeners to handle. SupportsDataEntry is
 * false here, and a derived host can override it.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Mvvm.Core;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class TraitDataHost : ViewModelBase, ITraitDataHost
    {
        public TraitDataHost( FormTrait formTrait, FormData formData, IApplication app, bool loadDisplayValueOnly = true )
        {
            App = app;
            Logger = App.Ioc.Get<ILogger>();
            Storage = App.Ioc.Get<IDataStorage>();
            Services = App.Ioc;
            FormTrait = formTrait;
            FormData = formData;
            // Next and Previous commands only raise the GoNext and GoPrevious events. The false
            // argument is RelayCommand's keepTargetAlive flag.
            NextCommand = new RelayCommand( RaiseGoNext,false );
            PreviousCommand = new RelayCommand( RaiseGoPrevious,false );
            Trait = formTrait.Trait;
            // When the FormTrait carries only an id, the trait is loaded from storage. Wait()
            // blocks the constructor until the lookup finishes, so Trait is set before the
            // constructor returns.
            if( Trait == null && formTrait.TraitId != null )
            {
                var t = Storage.LookupAsync<Trait>( formTrait.TraitId );
                t.Wait();
                Trait = t.Result;
            }

            LoadDisplayTextOnly = loadDisplayValueOnly;
        }

        public event EventHandler GoPrevious;
        public event EventHandler GoNext;

        protected virtual void RaiseGoNext()
        {
            GoNext?.Invoke( this, EventArgs.Empty );
        }

        protected virtual void RaiseGoPrevious()
        {
            GoPrevious?.Invoke( this, EventArgs.Empty );
        }

        public ILogger Logger { get; }
        public IApplication App { get; }
        public IDataStorage Storage { get; }
        public IAppServiceContainer Services { get; }
        public FormTrait FormTrait { get; }
        public FormData FormData { get; }
        public Trait Trait { get; }
        public TraitDataViewModel TraitData { get; set; }
        public ICommand NextCommand { get; }
        public ICommand PreviousCommand { get; }

        public event EventHandler InvalidateRequested;
        
        /// <summary>
        /// Only raises InvalidateRequested. Any redraw or reload is done by whatever handles the
        /// event.
        /// </summary>
        public void Invalidate()
        {
            InvalidateRequested?.Invoke(this,EventArgs.Empty);
        }

        public virtual bool SupportsDataEntry => false;
        public bool LoadDisplayTextOnly { get; }
    }
}
