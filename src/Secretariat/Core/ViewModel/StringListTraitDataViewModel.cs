/*
 * Specializes the generic list view model for string trait data through two overrides: each item
 * is wrapped in a StringTraitDataViewModel, and each new entry starts from a freshly constructed
 * StringTraitData.
 */
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class StringListTraitDataViewModel : ListTraitDataViewModel<StringTraitData>
    {
        public StringListTraitDataViewModel(ITraitDataHost parent, Trait trait, StringTraitData traitData) : base(parent, trait, traitData)
        {
        }

        protected override TraitDataListItemViewModel<StringTraitData> CreateChild(ITraitDataHost parent, Trait trait, StringTraitData traitData)
        {
            return new StringTraitDataViewModel(parent, trait, traitData);
        }

        protected override StringTraitData CreateTraitData()
        {
            return new StringTraitData();
        }
    }
}
