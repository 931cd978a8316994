/*
 * Builds the trait branch of a form's filter tree. The Advanced Filters group loads the form's
 * visible traits the first time it is selected and shows one TraitFilterOption for each. Selecting
 * a trait shows a TraitFilterMessage, and when that message is hidden with filters set, they are
 * appended as selected AppliedTraitFilterOption children. Toggling an applied filter flips its
 * selection, and each change calls the host's InvalidateAppliedFilters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mvvm.Core;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel.Filtering
{
    public class TraitFilterGroup : FilterOption
    {
        public IEnumerable<FormTrait> Traits { get; private set; }

        public TraitFilterGroup(FormFilterOption parent) : base(parent.Host, "Advanced Filters", AppIcon.FilterIcon)
        {
            this.Parent = parent;
            this.DisplayExpander = true;
            this.IsSelectable = false;
            this.Color = parent.Form.Color;
        }

        public FormFilterOption Parent { get; }

        public IDataStorage Storage => Parent.Storage;

        public IApplication App => Parent.App;

        public Form Form => Parent.Form;

        /// <summary>
        /// Each selection flips the toggled state, but traits are loaded only while Children is
        /// still null, so the fetch runs once. The load task is started without being awaited, with
        /// the storage logger passed along.
        /// </summary>
        protected override void Select()
        {
            this.IsToggled = !IsToggled;
            if (Children == null)
            {
                LoadChildren()
                    .DoNotAwait(Storage.Logger, true);
            }
        }

        public Task LoadChildren()
        {
            // Setting an empty list first makes Children non-null at once, so a second Select
            // during the load does not start another fetch.
            Children = new FilterOption[0];
            this.IsLoading = true;

            return Task.Run(async () =>
            {
                Traits = (await Storage.GetFormTraits(Form))
                    .ToList();

                // Hidden traits are skipped. A missing Trait is fetched by id, blocking on the
                // lookup, and a missing Form is filled from this group's form before each option
                // is built.
                Children = Traits.Where(t => !t.Hidden)
                    .Select<FormTrait, FilterOption>(t =>
                    {
                        if (t.Trait == null)
                        {
                            t.Trait = Storage.LookupAsync<Trait>(t.TraitId)
                                .Result;
                        }

                        if (t.Form == null)
                        {
                            t.Form = Form;
                        }

                        return new TraitFilterOption(this, t, Storage, App);
                    })
                    .ToList();

                this.IsLoading = false;
            });
        }
    }

    public class TraitFilterOption : FilterOption
    {
        public FilterOption Parent { get; }

        public IDataStorage Storage { get; }

        public IApplication App { get; }

        public FormTrait FormTrait { get; }

        public DataObject Form { get; }

        public TraitFilterOption(FilterOption parent, FormTrait trait, IDataStorage storage, IApplication app)
            : base(parent.Host, ReservedFormTrait.GetTraitName(trait), AppIcon.None)
        {
            this.Parent = parent;
            this.Storage = storage;
            this.App = app;
            this.FormTrait = trait;
            this.Form = trait.Form;
        }

        protected override void Select()
        {
            var msg = new TraitFilterMessage(this.FormTrait);
            // The handler is attached before Show so the hiding of the message is observed. A null
            // AppliedFilters adds nothing and makes no invalidate call.
            msg.Hidden += (sender, args) =>
            {
                if (msg.AppliedFilters != null)
                {
                    this.AddFilters(msg.AppliedFilters);
                }
            };

            msg.Show();
        }

        public void AddFilters(IEnumerable<TraitFilter> filters, bool invalidate = true)
        {
            // Each new applied filter starts selected. Existing children are kept, and the new
            // ones follow them in the order given.
            var filterOptions = filters.Select<TraitFilter, FilterOption>(f => new AppliedTraitFilterOption(this, f)
            {
                IsSelected = true
            })
                .ToList();

            if (Children != null)
            {
                var newChildren = Children.ToList();
                newChildren.AddRange(filterOptions);
                this.Children = newChildren;
            }
            else
            {
                this.Children = filterOptions;
            }

            this.IsToggled = true;
            // The expander is hidden after Children is set, because assigning a non-empty Children
            // list turns it back on.
            DisplayExpander = false;

            // With invalidate false, the host's InvalidateAppliedFilters is not called here.
            if (invalidate)
            {
                Host.InvalidateAppliedFilters();
            }
        }
    }

    public class AppliedTraitFilterOption : FilterOption
    {
        public AppliedTraitFilterOption(TraitFilterOption parent, TraitFilter traitFilter)
            : base(parent.Host, traitFilter.DisplayName, AppIcon.None)
        {
            this.Parent = parent;
            this.IsSelectable = true;
            this.TraitFilter = traitFilter;
            this.Color = "#607D8B";
        }

        public TraitFilter TraitFilter { get; }

        public TraitFilterOption Parent { get; }

        protected override void Select()
        {
            this.IsSelected = !IsSelected;
            Host.InvalidateAppliedFilters();
        }
    }
}
