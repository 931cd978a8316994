/*
 * Base class for one entry in a multi-value trait list. ParentList links the entry to its
 * ListTraitDataViewModel, which decides adding, removing and automatic advancing. The add and
 * remove commands, skipping, and the numeric keypad's Add and Remove keys all depend on whether a
 * parent list is set and where the entry sits in it.
 */
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight.Command;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public abstract class TraitDataListItemViewModel<T> : TraitDataViewModel<T>, ITraitDataListItem where T : TraitData<T>
    {
        private ListTraitDataViewModel<T> _parentList;

        protected TraitDataListItemViewModel( ITraitDataHost parent, Trait trait, T traitData ) : base( parent, trait, traitData )
        {
            AddNewCommand = new RelayCommand( AddNew, CanAddNew,false );
            RemoveCommand = new RelayCommand( Remove, CanRemove,false );
        }

        protected override void OnDisplayValueChanged( string previous, string value )
        {
            // Both command checks read DisplayValue, so they are re-evaluated after every change.
            // This is queued on the UI thread.
            this.App.BeginInvokeOnUI( () =>
            {
                AddNewCommand?.RaiseCanExecuteChanged();
                RemoveCommand?.RaiseCanExecuteChanged();
            } );
            base.OnDisplayValueChanged(previous,value);
        }

        public ListTraitDataViewModel<T> ParentList
        {
            get => _parentList;
            set { if( Set( ref _parentList, value ) ) OnParentListSet( value ); }
        }


        protected override void GoNext()
        {
            // If the list's OnAutoAdvance returns true, the list has handled the advance.
            // AdvanceNext calls the base step directly and does not consult the list.
            if( ParentList?.OnAutoAdvance( this ) == true ) return;
            base.GoNext();
        }
        public void AdvanceNext()
        {
            base.GoNext();
        }
        



        protected virtual void OnParentListSet( ListTraitDataViewModel<T> value )
        {
            // The Add and Remove keypad keys are enabled only while the entry belongs to a list.
            if( value != null )
            {
                DisabledKeys?.Remove( NumPadKey.Add );
                DisabledKeys?.Remove( NumPadKey.Remove );
            }
            else
            {
                DisabledKeys?.Add( NumPadKey.Add );
                DisabledKeys?.Add( NumPadKey.Remove );
            }
        }

        public RelayCommand AddNewCommand { get; }
        public RelayCommand RemoveCommand { get; }

        IListTraitDataViewModel ITraitDataListItem.ParentList => ParentList;

        protected internal bool CanRemove()
        {
            // The list needs at least two values, and the first entry can never be removed. For
            // example, with three values, index 0 gives false and index 2 gives true. With no
            // parent, or an entry not in the list (index -1), this also gives false.
            if( !( ParentList?.Values.Count > 1 ) ) return false;
            if( ParentList?.Values.IndexOf( this ) <= 0 ) return false;

            return true;
        }

        protected void Remove()
        {
            ParentList.Remove( this, true );
        }

        private void AddNew()
        {
            if( string.IsNullOrEmpty( DisplayValue ) )
            {
                ToastNotification.SendWarning( $"Cannot add additional empty {Trait.Name} values","Value cannot be empty" );
                return;
            }
            ParentList.Add( this );
        }

        protected internal bool CanAddNew()
        {
            if( ParentList == null ) return false;
            // An empty value blocks adding only for later entries. The first entry can still
            // invoke the command, and AddNew then shows a warning.
            if( string.IsNullOrEmpty( DisplayValue ) && ParentList.Values.IndexOf( this ) > 0 ) return false;

            return true;
        }

        protected override void Skip()
        {
            // Skipping is refused once the list holds more than one value.
            if( ParentList?.Values.Count > 1 )
            {
                ToastNotification.SendWarning( "Cannot skip when data already exists", "Can't Skip" );
                return;
            }
            base.Skip();
        }

    }
}
