/*
 * Keeps an ordered, editable list of trait data entries as child view models, where each entry's
 * trait data links to the next one through LinkedData and the earliest kept entry carries IsFirst.
 * LoadAsync builds the children from the linked data, CreateChild wires each one to the list, and
 * InvalidateDisplay joins their text into DisplayValue and resets the cached DisplayValues. Keypad
 * input, Add and Remove edit Values and move focus, and removed entries wait in DeletedValues. On
 * save, GetTraitDataToSave walks the entries from last to first to rebuild links and first flags,
 * then appends the pending deletions, and Save saves each returned child in that order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Mvvm.Core.Notification;
using Secretariat.Core.Model;
using JetBrains.Annotations;

namespace Secretariat.Core.ViewModel
{
    public abstract class ListTraitDataViewModel<T> : TraitDataViewModel<T>, IListTraitDataViewModel where T : TraitData<T>
    {
        /// <summary>
        /// While true, InvalidateDisplay rebuilds DisplayValue but keeps the cached DisplayValues
        /// array and raises no change for it; OnChildPropertyChanged sets it only for the duration
        /// of one rebuild.
        /// </summary>
        protected bool PreventDisplayValuesInvalidation { get; set; }

        /// <summary>
        /// Child entries in display order; the earliest entry that survives saving becomes the head
        /// of the linked chain.
        /// </summary>
        public ObservableCollection<TraitDataListItemViewModel<T>> Values { get; } = new ObservableCollection<TraitDataListItemViewModel<T>>();
        /// <summary>
        /// Entries removed or marked for delete, held until the next GetTraitDataToSave appends
        /// them to its result and clears this collection.
        /// </summary>
        protected ObservableCollection<TraitDataListItemViewModel<T>> DeletedValues { get; } = new ObservableCollection<TraitDataListItemViewModel<T>>();

        /// <summary>
        /// Defaults to true; OnAutoAdvance only appends a new entry while this is true.
        /// </summary>
        public bool PreventAutoAdvance { get; set; } = true;

        protected ListTraitDataViewModel([NotNull] ITraitDataHost parent, [NotNull] Trait trait, [NotNull] T traitData) : base(parent, trait, traitData)
        {
            // A trait data without an Id has not been stored, so a new list starts with its own
            // trait data marked as the first entry.
            if (traitData.Id == null)
            {
                traitData.IsFirst = true;
            }
        }

        /// <summary>
        /// Creates the view model for a single item in the list
        /// </summary>
        protected abstract TraitDataListItemViewModel<T> CreateChild(ITraitDataHost parent, Trait trait, T traitData);

        /// <summary>
        /// Creates a new, empty trait data item
        /// </summary>
        protected abstract T CreateTraitData();

        /// <inheritdoc />
        public override bool IsValid
        {
            // The list is valid only when the base check and every child pass; an empty list falls
            // back to the base result because All is true for no items.
            get => base.IsValid && Values.All(t => t.IsValid);
            set => base.IsValid = value;
        }

        /// <summary>
        /// Loads the data from the database
        /// </summary>
        public override async Task LoadAsync()
        {
            await base.LoadAsync();

            // Children are rebuilt from scratch, and each CreateChild call sees the entries added
            // before it, so an item without a LinkedDataId gets linked from the one before it.
            var linkedData = await GetLinkedTraitData(TraitData);
            Values.Clear();
            foreach (var item in linkedData)
            {
                Values.Add(CreateChild(item));
            }

            foreach (var item in Values)
            {
                item.SkipLoad();
            }

            // Runs after all children exist so DisplayValue and DisplayValues reflect the whole
            // list at once.
            InvalidateDisplay();
        }

        /// <summary>
        /// Creates the child trait tuple and ensures it is properly loaded and configured
        /// </summary>
        /// <param name="item">The data to link</param>
        /// <returns></returns>
        protected internal TraitDataListItemViewModel<T> CreateChild(T item)
        {
            // A null IsFirst is treated as not first; the constructor and GetTraitDataToSave are
            // what set it to true.
            if (item.IsFirst == null)
            {
                item.IsFirst = false;
            }

            var isNew = false;
            // An item without an Id is initialized as new and its view model flagged as not in the
            // database, so GetTraitDataToSave leaves it out while its text is blank and it is not
            // skipped.
            if (item.Id == null)
            {
                item.InitializeNew();
                isNew = true;
            }

            // Link the data as long as the last one doesn't have one already
            if (item.LinkedDataId == null && Values.Count > 0)
            {
                // Links point from an earlier entry to a later one; the item is not added to
                // Values here, callers insert it, and GetTraitDataToSave rebuilds every link by
                // position at save time.
                var previous = Values.Last().TraitData;
                if (previous.LinkedDataId != null && previous.LinkedDataId != item.Id)
                {
                    // Relinking still happens when the previous entry pointed elsewhere; the
                    // warning only records it.
                    Logger.Warn($"Updating linked ID for {previous}");
                }

                previous.LinkedData = item;
            }

            var child = CreateChild(Parent, Trait, item);
            if (isNew)
            {
                child.ExistsInDatabase = false;
            }

            if (!child.IsLoaded)
            {
                child.SkipLoad();
            }

            // Display and validity changes of each child bubble up through this handler; Remove
            // detaches it again.
            child.PropertyChanged += OnChildPropertyChanged;
            child.ParentList = this;

            return child;
        }

        private void OnChildPropertyChanged([NotNull] object sender, [NotNull] PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(DisplayValue)))
            {
                // A child's text edit rebuilds the joined DisplayValue while keeping the
                // DisplayValues array, so the display items are not recreated on each edit.
                PreventDisplayValuesInvalidation = true;
                InvalidateDisplay();
                PreventDisplayValuesInvalidation = false;
            }
            else if (e.PropertyName.Equals(nameof(IsValid)))
            {
                // Propagate the event for the entire list
                RaisePropertyChanged(nameof(IsValid));
            }
        }

        /// <summary>
        /// Creates a display string, invalidates and tells the UI to refresh
        /// </summary>
        protected void InvalidateDisplay()
        {
            // Deleted entries are skipped and a line break goes before each later entry once the
            // builder has text: entries "a", "", "b" give "a", newline, newline, "b", while "",
            // "b" give just "b" because the empty first entry leaves the builder empty.
            StringBuilder builder = new StringBuilder();
            foreach (var viewModel in Values)
            {
                if (viewModel.MarkedForDelete)
                {
                    continue;
                }

                if (builder.Length != 0)
                {
                    builder.Append(Environment.NewLine);
                }

                builder.Append(viewModel.DisplayValue);
            }

            DisplayValue = builder.ToString();
            if (!PreventDisplayValuesInvalidation)
            {
                _displayValuesList = null; // Reset the cached items
                // Raising the change makes the next read of DisplayValues build a fresh array from
                // Values.
                RaisePropertyChanged(nameof(DisplayValues));
            }
        }

        /// <inheritdoc />
        protected override void OnDisplayValueChanged(string previous, string value)
        {
            base.OnDisplayValueChanged(previous, value);
            // A change of the joined text also raises IsValid so bindings recheck the whole list.
            RaisePropertyChanged(nameof(IsValid));
        }

        /// <inheritdoc />
        public override bool CanSave(out string reason)
        {
            // The first invalid child in list order decides the reason; the base check runs only
            // when all children are valid.
            foreach (var tdvm in Values)
            {
                if (!tdvm.IsValid)
                {
                    reason = $"{Trait.Name} data '{tdvm.DisplayValue}' is invalid";
                    return false;
                }
            }

            return base.CanSave(out reason);   
        }

        /// <inheritdoc />
        public override async Task Save()
        {
            // Children are saved one at a time in the returned order, kept entries from last to
            // first and then pending deletions; ExistsInDatabase is set only when at least one
            // item was saved.
            var list = GetTraitDataToSave();
            if (list != null && list.Count > 0)
            {
                foreach (var item in list)
                {
                    await item.Save();
                }
                ExistsInDatabase = true;
            }
        }

        /// <inheritdoc />
        protected internal sealed override bool CommitSaveData()
        {
            // GetTraitDataToSave always returns a list, so this returns true; its effect is
            // rewriting links and first flags, committing each child and draining DeletedValues,
            // so a later call no longer returns those deletions.
            return GetTraitDataToSave() != null;
        }

        [CanBeNull]
        private IList<TraitDataListItemViewModel<T>> GetTraitDataToSave()
        {
            TraitDataListItemViewModel<T> lastAdded = null; // We keep a local copy to ignore deleted values
            var itemsToSave = new List<TraitDataListItemViewModel<T>>();
            // Entries that are blank, not skipped and not in the database are left out entirely,
            // neither saved nor deleted; the rest are walked from last to first so lastAdded is
            // always the nearest kept entry after the current one.
            foreach (var value in Values.Where(v => !string.IsNullOrWhiteSpace(v.DisplayValue) || v.IsSkipped || v.ExistsInDatabase).Reverse())
            {
                if (value.MarkedForDelete)
                {
                    // Deleted values need to hang around so we can think about them later
                    if (value.TraitData.IsFirst == true)
                    {
                        // With no kept entry after it, a deleted first entry stays pending and
                        // neither the promotion nor the delete log happens.
                        if (lastAdded == null)
                        {
                            // Nothing else is going to be first, so don't let this get removed
                            if (DeletedValues.Contains(value))
                            {
                                continue;
                            }

                            DeletedValues.Add(value);
                            continue;
                        }

                        // A kept later entry takes over the first flag here; the pass after the
                        // loop sets the flag again from itemsToSave.
                        Logger.Info($"Promoting '{lastAdded.DisplayValue}' to the first in the list because '{value.DisplayValue}' is being deleted");
                        lastAdded.TraitData.IsFirst = true;
                    }

                    Logger.Info($"'{value.DisplayValue}' was marked for delete");

                    if (!DeletedValues.Contains(value))
                    {
                        DeletedValues.Add(value);
                    }
                    continue;
                }

                if (lastAdded == null)
                {
                    // The last kept entry ends the chain, so any link it carries is cleared.
                    if (value.TraitData.LinkedDataId != null || value.TraitData.LinkedData != null)
                    {
                        Logger.Debug($"Removing linked trait ({value.TraitData.LinkedDataId}) data from " + value.TraitData.Id);
                        value.TraitData.LinkedData = null;
                    }
                }
                else
                {
                    if (value.TraitData.LinkedData != lastAdded?.TraitData)
                    {
                        Logger.Debug($"Updating linked list on trait data '{Trait.Name}':'{DisplayValue}'");
                    }
                    // Example: kept entries A, B, C give C no link, B linked to C and A linked to
                    // B.
                    value.TraitData.LinkedData = lastAdded?.TraitData;
                }

                // Provisional flag; the pass after the loop decides IsFirst from itemsToSave.
                value.TraitData.IsFirst = ReferenceEquals(value, Values.First());

                // Let the derived class handle any custom work
                value.CommitSaveData();
                // After the child commits, an entry still blank with no linked id and not skipped
                // becomes a deletion instead of being saved.
                if (string.IsNullOrWhiteSpace(value.DisplayValue) && value.TraitData.LinkedDataId == null && !value.IsSkipped)
                {
                    value.MarkForDelete();
                    if (!DeletedValues.Contains(value))
                    {
                        DeletedValues.Add(value);
                    }
                }
                else
                {
                    itemsToSave.Add(value);
                    // Only a kept entry becomes lastAdded, so no entry links to a deleted one.
                    lastAdded = value;
                }
            }

            foreach (var value in itemsToSave)
            {
                // itemsToSave is in reverse list order, so its last element is the earliest kept
                // entry; for kept A, B, C this marks A as first and clears the flag on B and C.
                var isFirst = ReferenceEquals(value, itemsToSave.Last());
                if (isFirst != value.TraitData.IsFirst)
                {
                    Logger.Warn($"Updated '{Trait.Name}:{DisplayValue}' TraitData isFirst: {isFirst}");
                }

                value.TraitData.IsFirst = isFirst;
            }

            // Pending deletions are committed and appended after all kept entries, in reverse of
            // the order they were queued.
            foreach (var value in DeletedValues.Reverse<TraitDataListItemViewModel<T>>())
            {
                Logger.Debug("Adding item to be deleted " + value.TraitData.Id + " from " + Trait.Name);
                value.CommitSaveData();
                itemsToSave.Add(value);
            }
            DeletedValues.Clear();
            
            return itemsToSave;
        }

        /// <summary>
        /// Cached result of DisplayValues; null means the next read rebuilds it from the entries
        /// not marked for delete.
        /// </summary>
        private TraitDataDisplayValue[] _displayValuesList;
        /// <inheritdoc />
        public override IReadOnlyList<TraitDataDisplayValue> DisplayValues => _displayValuesList ??
            (_displayValuesList = Values.Where(v => !v.MarkedForDelete).Select(t => new TraitDataDisplayValue(t)).ToArray());
        
        /// <summary>
        /// Adds a new child object
        /// </summary>
        /// <param name="insertPoint">The child to add from</param>
        public virtual void Add(TraitDataListItemViewModel<T> insertPoint)
        {
            // When the insert point refuses a new entry, focus goes to the last display item
            // instead.
            if (!insertPoint.CanAddNew())
            {
                DisplayValues.Last().RaiseFocusRequest();
                return;
            }

            // The new entry goes right after the insert point; an insert point not in Values gives
            // IndexOf -1 and so index 0.
            var index = Values.IndexOf(insertPoint) + 1;
            // CreateChild links from the current last entry even for a middle insert; the chain is
            // rebuilt by position on save.
            var vm = CreateChild(CreateTraitData());
            vm.SkipLoad();
            Values.Insert(index, vm);

            InvalidateDisplay();
            // Focus goes to the new entry when DisplayValues reaches that index, otherwise to the
            // last item.
            if (DisplayValues.Count > 0 && DisplayValues.Count > index)
            {
                DisplayValues[index].RaiseFocusRequest();
            }
            else
            {
                DisplayValues.Last().RaiseFocusRequest();
            }
        }

        /// <summary>
        /// Removes a new child object
        /// </summary>
        /// <param name="toRemove"></param>
        public void Remove([NotNull] TraitDataListItemViewModel<T> toRemove, bool focusPrevious = true)
        {
            if (!toRemove.CanRemove())
            {
                // Refusal shows a warning toast and leaves the list unchanged.
                var message = $"Cannot remove '{toRemove.DisplayValue}'";
                ToastNotification.SendWarning("The 1st item cannot be removed", message);
                return;
            }

            // The entry is detached, marked so InvalidateDisplay and DisplayValues skip it, and
            // queued so the next save sends its deletion.
            Values.Remove(toRemove);
            toRemove.PropertyChanged -= OnChildPropertyChanged;
            toRemove.MarkForDelete();
            DeletedValues.Add(toRemove);
            InvalidateDisplay();
            if (focusPrevious)
            {
                DisplayValues.Last().RaiseFocusRequest();
            }
        }

        /// <inheritdoc />
        public override void OnSelected()
        {
            base.OnSelected();
            // Selection passes to the last entry; on an empty list only the base runs.
            Values.LastOrDefault()?.OnSelected();
        }

        /// <inheritdoc />
        public override bool HandleNumPadKey(NumPadKey key)
        {
            if (Values.Count == 0)
            {
                return false;
            }

            // Keys act on the last focused entry, or on the last entry when none is focused.
            var vm = Values.LastOrDefault(t => t.IsFocused) ?? Values.Last();
            if (vm == null)
            {
                return false;
            }

            // Add, or Enter when both the target and the last entry have text, inserts after the
            // target; Add on an empty target does nothing but still reports the key as handled.
            if (key == NumPadKey.Add || (key == NumPadKey.Enter && !string.IsNullOrEmpty(vm.DisplayValue) && !string.IsNullOrWhiteSpace(Values.Last().DisplayValue)))
            {
                if (!string.IsNullOrEmpty(vm.DisplayValue))
                {
                    Add(vm);
                }
            }
            else if (key == NumPadKey.Remove || key == NumPadKey.Delete || (key == NumPadKey.BackSpace && string.IsNullOrEmpty(vm.DisplayValue)))
            {
                // The first entry and a sole entry are never removed here; the key goes to that
                // child instead.
                if (Values.Count > 1 && vm != Values[0])
                {
                    Remove(vm);
                }
                else
                {
                    return vm.HandleNumPadKey(key);
                }
            }
            else if (key == NumPadKey.Enter && Values.Count > 1 && string.IsNullOrWhiteSpace(Values.Last().DisplayValue))
            {
                // Enter with a blank trailing entry, such as entries "12" and "", removes the
                // blank one without moving focus, then GoNext runs.
                Remove(Values.Last(), false);
                GoNext();
            }
            else if (!vm.HandleNumPadKey(key) && !base.HandleNumPadKey(key))
            {
                // Other keys go to the target entry first and then to the base; false only when
                // neither handles the key.
                return false;
            }
            return true;
        }

        /// <inheritdoc />
        protected override void Skip()
        {
            // Skip and Clear reuse the keypad path, so Clear on the first or sole entry is passed
            // to that child rather than removing it.
            HandleNumPadKey(NumPadKey.Skip);
        }

        /// <inheritdoc />
        protected override void Clear()
        {
            HandleNumPadKey(NumPadKey.Delete);
        }

        /// <inheritdoc />
        public virtual bool OnAutoAdvance(ITraitDataListItem advanceFrom)
        {
            // With PreventAutoAdvance false this returns false and adds nothing; otherwise an
            // advance from the last entry appends a new one after it and true is returned.
            if (!PreventAutoAdvance)
            {
                return PreventAutoAdvance;
            }

            if (Values.Last() == advanceFrom)
            {
                Add(Values.Last());
            }

            return true;
        }
    }
}
