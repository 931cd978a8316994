/*
 * Shows a list of decimal trait values, with each item wrapped in a DecimalTraitDataViewModel.
 * After loading, the list takes on the custom keys and disabled keys of its first item.
 */
using System.Linq;
using Secretariat.Core.Model;
using System.Threading.Tasks;

namespace Secretariat.Core.ViewModel
{
    public class DecimalListTraitDataViewModel : ListTraitDataViewModel<DecimalTraitData>
    {
        public DecimalListTraitDataViewModel(ITraitDataHost parent, Trait trait, DecimalTraitData traitData) :
            base(parent, trait, traitData)
        {
        }

        /// <summary>
        /// Key settings are read from the first item only, and disabled keys are merged without
        /// duplicates. An empty list keeps the list's own keys.
        /// </summary>
        public override async Task LoadAsync()
        {
            await base.LoadAsync();
            if (Values != null && Values.Count > 0)
            {
                LoadCustomKeys(Values.First().CustomKeys);
                foreach (NumPadKey key in Values.First().DisabledKeys)
                {
                    if (!DisabledKeys.Contains(key))
                    {
                        DisabledKeys.Add(key);
                    }
                }
            }
        }

        protected override TraitDataListItemViewModel<DecimalTraitData> CreateChild(
            ITraitDataHost parent,
            Trait trait,
            DecimalTraitData traitData)
        {
            return new DecimalTraitDataViewModel(Parent, Trait, traitData);
        }

        protected override DecimalTraitData CreateTraitData()
        {
            return new DecimalTraitData();
        }
    }
}
