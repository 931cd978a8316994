/*
 * Abstract base for controls that edit one trait filter. It holds the And/Or chain choice, the
 * offered comparisons and the chosen one, and a validity flag, and turns a value into a
 * TraitFilter. Subclasses supply GetTraitFilters and can call CreateTraitFilter, which reads the
 * host's trait and form trait for the id, data type and name. The offered comparisons default to
 * every Comparison value unless SupportedComparisons is replaced.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Secretariat.Core.Model;
using GalaSoft.MvvmLight;

namespace Secretariat.Core.ViewModel.Filtering
{
    #region Trait filter view models

    public abstract class TraitFilterControlViewModel : ViewModelBase
    {
        /// <summary>
        /// And is the default. OrSelected has no field of its own and is always the inverse of this
        /// one.
        /// </summary>
        private bool _andSelected = true;
        private bool _isValid = true;
        private IList<ComparisonTypeViewModel> _allowedComparisonTypes;
        private ComparisonTypeViewModel _selectedComparison;

        protected TraitFilterControlViewModel(TraitFilterViewModel host)
        {
            Host = host;

            this.ComparisonTypes = Enum.GetValues(typeof (Comparison))
                .Cast<Comparison>().ToArray();
        }

        public TraitFilterViewModel Host { get; }

        public bool OrSelected
        {
            get => !_andSelected;
            set => this.AndSelected = !value;
        }

        public bool AndSelected
        {
            get => _andSelected;
            set
            {
                // Because OrSelected is derived, its change notice has to be raised by hand, and
                // only when the stored value actually changed.
                if (this.Set(ref _andSelected, value))
                {
                    this.RaisePropertyChanged(nameof(this.OrSelected));
                }
            }
        }

        /// <summary>
        /// Matches against SupportedComparisons rather than ComparisonTypes, so a comparison that a
        /// subclass removed returns false and leaves the selection unchanged.
        /// </summary>
        public bool SelectComparison(Comparison comparison)
        {
            foreach (var type in this.SupportedComparisons)
            {
                if (type.Comparison == comparison)
                {
                    this.SelectedComparison = type;
                    return true;
                }
            }

            return false;
        }

        public Comparison[] ComparisonTypes { get; }

        public IList<ComparisonTypeViewModel> SupportedComparisons
        {
            // The list is built on first read from ComparisonTypes. Assigning null makes the next
            // read rebuild the full list.
            get => _allowedComparisonTypes ?? (_allowedComparisonTypes = ComparisonTypes
                       .Select(t => new ComparisonTypeViewModel(t)).ToList());
            set => this.Set(ref _allowedComparisonTypes, value);
        }

        public ComparisonTypeViewModel SelectedComparison
        {
            get => _selectedComparison;
            set => this.Set(ref _selectedComparison, value);
        }

        public abstract ICollection<TraitFilter> GetTraitFilters();

        public bool IsValid
        {
            get => _isValid;
            set => this.Set(ref _isValid, value);
        }

        /// <summary>
        ///     Creates a trait filter with the specified parameters.
        /// </summary>
        /// <param name="value">The value to filter by</param>
        /// <param name="displayName">A displayable name for the trait filter</param>
        /// <param name="comparison">The comparison to use when filtering</param>
        /// <param name="nestedLogic">The logic operator to use when applying nested traits</param>
        /// <param name="nested">Nested trait filters</param>
        public TraitFilter CreateTraitFilter(string value, string displayName = null,
            Comparison? comparison = null, LogicOperator? nestedLogic = null, params TraitFilter[] nested)
        {
            // An explicit comparison wins; otherwise the selected one is used. If there is
            // neither, the filter and its label fall back to Equal.
            if (comparison == null)
            {
                comparison = this.SelectedComparison?.Comparison;
            }

            var traitName = ReservedFormTrait.GetTraitName(Host.FormTrait);

            if (string.IsNullOrEmpty(displayName))
            {
                // For a non-string trait named Age with value 30 and GreaterThan, the label is
                // "Age > 30". For a string trait Name, Contains with value ab gives "Name contains
                // 'ab'", and IsNullOrEmpty gives "Name is empty " with an empty third part.
                displayName = string.Format("{0} {1} {2}", traitName,
                    comparison?.ToDisplayName() ?? Comparison.Equal.ToDisplayName(),
                    Host.Trait.DataType != DataType.String
                        ? value
                        : (comparison == Comparison.IsNullOrEmpty ||
                           comparison == Comparison.IsNotNullOrEmpty)
                            ? ""
                            : $"'{value}'");
            }

            // The trait name is also stored in MetaData under t-name. The chain logic reflects the
            // And/Or choice at the moment the filter is created.
            return new TraitFilter
            {
                ChainLogic = AndSelected ? LogicOperator.And : LogicOperator.Or,
                Comparison = comparison ?? Comparison.Equal,
                Value = value,
                TraitDataType = Host.Trait.DataType,
                TraitId = Host.Trait.Id,
                NestedFilters = nested,
                NestedLogic = nestedLogic,
                DisplayName = displayName,
                MetaData = new Dictionary<string, string>
                {
                    {
                        "t-name", traitName
                    }
                }
            };
        }
    }

    #endregion
}
