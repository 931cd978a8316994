/*
 * Presents a trait's selectable values as a single-choice list and stores the choice in string
 * trait data. The constructor builds one item per value, or a single "n/a" item when none are
 * defined. It marks the item matching the stored value and listens to each item's IsSelected.
 * Selecting one item clears the others and makes it SelectedValue, which sets DisplayValue and
 * advances with GoNext. CommitSaveData writes the chosen value back.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using GalaSoft.MvvmLight;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class PickListTraitDataViewModel : TraitDataViewModel<StringTraitData>
    {
        private SelectableValueViewModel _selectedValue;

        public PickListTraitDataViewModel(ITraitDataHost parent, Trait trait, StringTraitData stringTraitData) : base(parent, trait, stringTraitData)
        {
            var selectableValues = ReservedMetaData.GetSelectableValues(trait) ?? new[] { "n/a" };

            // ToList runs the lambda once, so the subscribed items are the same instances later
            // compared in the handler.
            Values = selectableValues.Select(s =>
            {
                var result = new SelectableValueViewModel(s);
                if (stringTraitData.Value == s)
                {
                    // IsSelected is set before the handler is attached, so a stored value is shown
                    // but SelectedValue stays null and GoNext is not called until the user picks
                    // an item.
                    result.IsSelected = true;
                    DisplayValue = s;
                }
                result.PropertyChanged += OnChildPropertyChanged;
                return result;
            }).ToList();
        }

        private void OnChildPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var vm = (SelectableValueViewModel)sender;
            if (e.PropertyName.Equals("IsSelected"))
            {
                if (vm.IsSelected)
                {
                    // Clearing the others re-enters this handler. With A selected and B picked,
                    // clearing A sets SelectedValue to null, then the next step sets it to B.
                    foreach (var t in Values)
                    {
                        if (t != vm)
                        {
                            t.IsSelected = false;
                        }
                    }

                    SelectedValue = vm;
                }
                else if (SelectedValue == vm)
                {
                    SelectedValue = null;
                }
            }
        }

        public IEnumerable<SelectableValueViewModel> Values { get; set; }

        public SelectableValueViewModel SelectedValue
        {
            get { return _selectedValue; }
            set
            {
                if (Set(ref _selectedValue, value))
                {
                    DisplayValue = value?.Value;
                    // GoNext runs only for a newly selected item, not when the selection is
                    // cleared to null.
                    if (value?.IsSelected == true)
                    {
                        GoNext();
                    }
                }
            }
        }

        protected internal override bool CommitSaveData()
        {
            if (SelectedValue == null)
            {
                return false;
            }
            // Only an item from the current list is accepted as the value to save.
            if (Values.Contains(SelectedValue))
            {
                TraitData.Value = SelectedValue?.Value;
                return true;
            }
            return false;
        }
    }


    public class SelectableValueViewModel : ViewModelBase
    {
        private bool _isSelected;

        public string Value { get; }

        public SelectableValueViewModel(string value)
        {
            this.Value = value;
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { Set(ref _isSelected, value); }
        }
    }
}
