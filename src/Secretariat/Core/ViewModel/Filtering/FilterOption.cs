/*
 * A menu entry in the filter tree that can hold child entries and tracks view flags for the
 * expander, toggling, loading and whether it can be selected. Every flag change goes through Set
 * so bound views are notified. GetSelectedFilters walks the tree depth-first and gathers this
 * entry and every descendant that is selected.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;

namespace Secretariat.Core.ViewModel.Filtering
{
    public class FilterOption : MenuItem
    {
        private IList<FilterOption> _children;
        private bool _isSelectable;
        private bool _displayExpander;
        private bool _isToggled;
        private bool _isLoading;

        public FilterOption(Action<MenuItem> action, FilterOptionsViewModel host, string displayName, AppIcon icon)
            : base(action, displayName, icon)
        {
            Host = host;
        }

        public FilterOption(FilterOptionsViewModel host, string displayName, AppIcon icon)
            : this(null, host, displayName, icon)
        {
        }

        public FilterOptionsViewModel Host { get; }

        public IList<FilterOption> Children
        {
            get => _children;
            set
            {
                // Set returns true only when the reference changed, so reassigning the same list
                // leaves DisplayExpander alone; a subclass can still override the flag afterwards,
                // as TraitFilterOption does.
                if (this.Set(ref _children, value))
                {
                    // Null and empty lists both hide the expander, and one or more children show
                    // it.
                    var shouldDisplayExpander = !(value == null || value.Count == 0);
                    DisplayExpander = shouldDisplayExpander;
                }
            }
        }

        public bool IsSelectable
        {
            get => _isSelectable;
            set => this.Set(ref _isSelectable, value);
        }

        public bool DisplayExpander
        {
            get => _displayExpander;
            set => this.Set(ref _displayExpander, value);
        }

        public bool IsToggled
        {
            get => _isToggled;
            set => this.Set(ref _isToggled, value);
        }
        
        public bool IsLoading
        {
            get => _isLoading;
            set => this.Set(ref _isLoading, value);
        }

        public IEnumerable<FilterOption> GetSelectedFilters()
        {
            var options = new List<FilterOption>();

            if (IsSelected)
            {
                options.Add(this);
            }

            // Leaf entries stop here. A parent comes before its children in the result, so a
            // selected parent with one selected child yields [parent, child].
            if (Children == null)
            {
                return options;
            }

            foreach (var subOption in Children)
            {
                options.AddRange(subOption.GetSelectedFilters());
            }

            return options;
        }
    }
}
