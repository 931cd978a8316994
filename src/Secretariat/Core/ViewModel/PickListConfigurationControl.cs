/*
 * Edits the list of selectable values stored in a trait's reserved metadata. The constructor loads
 * the stored values, or one blank row if there are none, into an observable collection. Each row
 * edits one entry and carries its own add and remove commands, and Update writes the rows back in
 * order. Rows listen to the collection so their command availability follows inserts and removals.
 * The control re-validates on collection changes and whenever a row's text changes, setting
 * ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Mvvm.Core.Notification;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class PickListConfigurationControl : EditControlViewModel
    {
        public PickListConfigurationControl(IFormTraitEditor parent, string header = "Pick List Values", int maxValues = 10) : base(parent, header)
        {
            MaxValues = maxValues;
            var existingValue = ReservedMetaData.GetSelectableValues(Trait);
            Values = new ObservableCollection<PickListItem>();
            if (existingValue != null && existingValue.Length > 0)
            {
                foreach (var value in existingValue)
                {
                    var item = new PickListItem(this);
                    // The row is added before its text is set, so the DisplayValue setter's call
                    // into the control's Invalidate already counts this row.
                    Values.Add(item);
                    item.DisplayValue = value;
                }
            }
            else
            {
                // No text is set on this blank row, so no validation runs for it during
                // construction.
                Values.Add(new PickListItem(this));
            }

            // Attached only after the initial rows exist, so loading does not raise this handler;
            // later inserts and removals re-validate.
            Values.CollectionChanged += OnCollectionChanged;
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Invalidate();
        }

        public int MaxValues { get; set; }

        /// <summary>
        /// An empty list, or a single row with empty text, counts as having no values; with
        /// MaxValues 10, an eleventh row gives the "up to 10 values" message; otherwise the error
        /// is cleared.
        /// </summary>
        private void Invalidate()
        {
            if (Values.Count < 1 || 
                (Values.Count == 1 && string.IsNullOrEmpty(Values[0].DisplayValue)))
            {
                ErrorMessage = "Pick list must have at least 1 value";
            }
            else if (Values.Count > this.MaxValues)
            {
                ErrorMessage = $"Pick list can only have up to {MaxValues} values";
            }
            else
            {
                ErrorMessage = null;
            }
        }

        public ObservableCollection<PickListItem> Values { get; }

        public void AddNew(PickListItem insertPoint)
        {
            // The new row goes directly after the clicked one: a row at index 2 yields a new row
            // at index 3. If the row is not found, IndexOf gives -1 and the insert lands at index
            // 0.
            var insertIndex = Values.IndexOf(insertPoint)+1;
            var newItem = new PickListItem(this);
            Values.Insert(insertIndex, newItem);
        }

        /// <summary>
        /// Private, but reachable from the nested PickListItem, which calls it from its
        /// RemoveCommand.
        /// </summary>
        void Remove(PickListItem pickListItem)
        {
            Values.Remove(pickListItem);
        }

        public override void Update()
        {
            // Every row's text is written in display order, including empty ones.
            var values = Values.Select(i => i.DisplayValue).ToArray();
            ReservedMetaData.SetSelectableValues(Trait, values);
        }

        /// <summary>
        /// One editable row; it reaches the owning control through Parent for inserts, removals and
        /// validation.
        /// </summary>
        public class PickListItem : ViewModelBase
        {
            private string _displayValue;
            private RelayCommand _addCommand;
            private RelayCommand _removeCommand;

            public PickListItem(PickListConfigurationControl parent)
            {
                Parent = parent;
                // Every row hears every insert and removal, so, for example, all Remove buttons
                // disable once the count drops to one.
                Parent.Values.CollectionChanged += OnCollectionChanged;
            }

            private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                // Passes false because the control already re-validates on the same collection
                // event.
                Invalidate(false);
            }

            public RelayCommand AddNewCommand
            {
                get
                {
                    return this._addCommand ?? (this._addCommand = new RelayCommand(this.AddNew, this.CanAddNew, false));
                }
            }

            public RelayCommand RemoveCommand
            {
                get
                {
                    return this._removeCommand ?? (this._removeCommand = new RelayCommand(this.Remove, this.CanRemove, false));
                }
            }

            public PickListConfigurationControl Parent { get; }

            public string DisplayValue
            {
                get { return _displayValue; }
                set
                {
                    if (Set(ref _displayValue, value))
                    {
                        Invalidate();
                    }
                }
            }

            /// <summary>
            /// Refreshes both commands; the parent is asked to re-validate only when the row's own
            /// text changed.
            /// </summary>
            private void Invalidate(bool notifyParent = true)
            {
                AddNewCommand?.RaiseCanExecuteChanged();
                RemoveCommand?.RaiseCanExecuteChanged();
                if (notifyParent)
                {
                    Parent.Invalidate();
                }
            }

            private bool CanRemove()
            {
                // At least one row is always kept.
                if (Parent.Values.Count <= 1)
                {
                    return false;
                }

                return true;
            }

            void Remove()
            {
                Parent.Remove(this);
            }

            void AddNew()
            {
                // Checked again here even though CanAddNew already blocks empty text, and a
                // warning toast is shown instead of inserting.
                if (string.IsNullOrEmpty(DisplayValue))
                {
                    ToastNotification.SendWarning("Cannot add empty additional value", "Value cannot be empty");
                    return;
                }

                Parent.AddNew(this);
            }

            private bool CanAddNew()
            {
                if (string.IsNullOrEmpty(DisplayValue))
                {
                    return false;
                }

                return true;
            }
        }
    }
}
