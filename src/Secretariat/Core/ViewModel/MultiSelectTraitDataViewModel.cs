/*
 * Presents a trait whose values are picked from a fixed list. Each allowed value from
 * ReservedMetaData becomes a MultiSelectableValueViewModel, while the StringTraitData entries in
 * the inherited Values list hold the chosen values. LoadAsync ticks each option whose text matches
 * a loaded entry. Toggling an option marks or unmarks its entry for deletion, takes over a lone
 * blank entry, or appends a new entry, and then asks the parent to refresh its display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class MultiSelectTraitDataViewModel : ListTraitDataViewModel<StringTraitData>
    {
        public IReadOnlyList<MultiSelectableValueViewModel> SelectableValues { get; }

        public MultiSelectTraitDataViewModel(ITraitDataHost parent, Trait trait, StringTraitData stringTraitData) : base(parent, trait, stringTraitData)
        {
            SelectableValues = ReservedMetaData.GetSelectableValues(trait).Select(v => new MultiSelectableValueViewModel(v, this)).ToArray();
        }

        protected override TraitDataListItemViewModel<StringTraitData> CreateChild(ITraitDataHost parent, Trait trait, StringTraitData traitData)
        {
            return new StringTraitDataViewModel(parent, trait, traitData);
        }

        protected override StringTraitData CreateTraitData()
        {
            return new StringTraitData();
        }

        public override async Task LoadAsync()
        {
            await base.LoadAsync();
            foreach (var value in Values)
            {
                // A single new entry without text is a blank rather than a selection, so it
                // matches no option.
                if (string.IsNullOrEmpty(value.DisplayValue) && Values.Count == 1 && value.ExistsInDatabase == false)
                    continue;

                // Options are matched by exact display text; a stored value outside the allowed
                // list is logged and left unselected.
                var selectableValue = SelectableValues.FirstOrDefault(v => v.Value == value.DisplayValue);
                if (selectableValue == null)
                {
                    Logger.Warn($"Could not find a matching selectable value for '{value.DisplayValue}'");
                    continue;
                }
                selectableValue.TraitData = value;
                selectableValue.IsSelected = true;
            }
        }

        public void InvalidateDisplayValues()
        {
            InvalidateDisplay();
        }

        /// <summary>
        /// Next, Enter and Prev keep the base navigation. Skip moves on, and Delete clears every
        /// option, which marks each option's linked entry for deletion through the IsSelected
        /// setter. Skip, Delete and unlisted keys return false.
        /// </summary>
        public override bool HandleNumPadKey(NumPadKey key)
        {
            switch (key)
            {
                case NumPadKey.Next:
                case NumPadKey.Enter:
                case NumPadKey.Prev:
                    return base.HandleNumPadKey(key);

                case NumPadKey.Skip:
                    GoNext();
                    break;

                case NumPadKey.Delete:
                    foreach (var val in SelectableValues)
                    {
                        val.IsSelected = false;
                    }
                    break;
            }

            return false;
        }


    }

    /// <summary>
    /// One selectable option belonging to the multi-select trait. TraitData links it to the list
    /// entry it controls and stays null until the option is first selected, unless LoadAsync
    /// matched it to a stored entry.
    /// </summary>
    public class MultiSelectableValueViewModel : ViewModelBase
    {
        private bool _isSelected;
        public string Value { get;}

        // ReSharper disable once MemberCanBeProtected.Global
        public MultiSelectTraitDataViewModel Parent { get; }

        public MultiSelectableValueViewModel(string value, MultiSelectTraitDataViewModel parent)
        {
            Value = value;
            Parent = parent;
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (Set(ref _isSelected, value))
                {
                    if (TraitData != null)
                    {
                        // An option that already has an entry only toggles that entry's delete
                        // mark, so reselecting it restores the same entry instead of adding a
                        // duplicate.
                        TraitData.MarkForDelete(!value);
                    }
                    else if (value)
                    {
                        var data = Parent.Values.First();

                        // For example, when the list holds only one blank or skipped entry, that
                        // entry is taken over for this value and its skipped flag is reset to
                        // null, rather than a second entry being added.
                        if (Parent.Values.Count == 1 && (String.IsNullOrEmpty(data.DisplayValue) || data.TraitData.IsSkipped == true))
                        {
                            data.TraitData.IsSkipped = null;
                            data.DisplayValue = Value;
                            TraitData = data;
                        } else if (data.DisplayValue == Value)
                        {
                            TraitData = data;
                        }
                        else
                        {
                            // Otherwise a new entry holding this value is built, has SkipLoad
                            // called on it and is appended to the parent's list.
                            TraitData = new StringTraitDataViewModel(Parent.Parent, Parent.Trait,
                                new StringTraitData()
                                {
                                    Value = Value
                                });
                            TraitData.SkipLoad();
                            Parent.Values.Add(TraitData);
                        }

                    }
                    // Runs after every real change of the flag, so the parent's displayed values
                    // follow each toggle.
                    Parent.InvalidateDisplayValues();
                }
            }
        }

        public TraitDataListItemViewModel<StringTraitData> TraitData { get; set; }
    }
}
