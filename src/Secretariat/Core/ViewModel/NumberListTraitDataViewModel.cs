/*
 * Adapts the generic list view model to whole-number trait data: the base class calls CreateChild
 * to wrap each NumberTraitData in a NumberTraitDataViewModel, and CreateTraitData to make the
 * empty data for a new row.
 */
using Secretariat.Core.Extension;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class NumberListTraitDataViewModel : ListTraitDataViewModel<NumberTraitData>
    {
        public NumberListTraitDataViewModel(ITraitDataHost parent, Trait trait, NumberTraitData traitData) : base(parent, trait, traitData)
        {
        }

        protected override TraitDataListItemViewModel<NumberTraitData> CreateChild(ITraitDataHost parent, Trait trait, NumberTraitData traitData)
        {
            return new NumberTraitDataViewModel(Parent, Trait, traitData);
        }

        protected override NumberTraitData CreateTraitData()
        {
            return new NumberTraitData();
        }
    }
}
