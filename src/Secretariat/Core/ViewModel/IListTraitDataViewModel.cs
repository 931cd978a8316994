/*
 * A list of trait display values plus a flag that can block auto-advance.
 */
using System.Collections.Generic;

namespace Secretariat.Core.ViewModel
{
    public interface IListTraitDataViewModel
    {
        IReadOnlyList<TraitDataDisplayValue> DisplayValues { get; }

        bool PreventAutoAdvance { get; }
    }
}
