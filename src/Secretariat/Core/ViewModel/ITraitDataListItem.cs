/*
 * Trait data entry inside a list, linked to its parent list and given add and remove commands.
 */
using GalaSoft.MvvmLight.Command;

namespace Secretariat.Core.ViewModel
{
    public interface ITraitDataListItem : ITraitDataViewModel
    {
        IListTraitDataViewModel ParentList { get; }

        RelayCommand AddNewCommand { get; }
        RelayCommand RemoveCommand { get; }
    }
}
