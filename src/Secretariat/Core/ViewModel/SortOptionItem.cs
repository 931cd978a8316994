/*
 * Builds a sort toggle whose label is the fixed display text for its SortOption value.
 */
using System;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class SortOptionItem : SelectableToggleButton<SortOption>
    {
        public SortOptionItem(Action<MenuItem<SortOption>> action, SortOption key) : base(action, GetSortOptionName(key), key)
        {
        }

        private static string GetSortOptionName(SortOption key)
        {
            switch (key)
            {
                case SortOption.Name:
                    return "Name";
                case SortOption.Created:
                    return "Created";
                case SortOption.Updated:
                    return "Updated";
                default:
                    // Any SortOption value without a case here throws when the item is
                    // constructed, so a new option needs a label added here.
                    throw new ArgumentOutOfRangeException(nameof(key), key, null);
            }
        }
    }
}
