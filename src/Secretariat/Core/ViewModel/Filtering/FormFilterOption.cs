/*
 * Represents one form in a tree of filter options. Choosing a form selects it, makes its parent
 * inactive, and loads its child forms once on first use. A form with exactly one child passes the
 * selection down to that child. Each option owns one TraitFilterGroup, added to the host's filter
 * list on the UI thread. The group's visibility follows the option's selection. Select(form) walks
 * the tree to match an externally chosen form. GetFormFilters collects every selected form in the
 * subtree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel.Filtering
{
    public class FormFilterOption : FilterOption
    {
        /// <summary>
        /// Set before the fetch runs, so a second selection will not start another load.
        /// </summary>
        private bool _fetchedChildren;
        private TraitFilterGroup _traitFilters;

        public IDataStorage Storage { get; }

        public IApplication App { get; }

        public FormFilterOption(
            FilterOptionsViewModel host,
            FilterOption parent,
            Form form,
            IDataStorage storage, IApplication app)
            : base(host, form.Name, form.GetIcon())
        {
            this.Parent = parent;
            this.Storage = storage;
            this.App = app;
            this.Form = form;
            this.IsSelectable = true;
            this.Color = form.Color;
        }

        public FormFilterOption(FormFilterOption parent, Form form, IDataStorage storage, IApplication app)
            : this(parent.Host, parent, form, storage, app)
        {
        }

        public FilterOption Parent { get; }

        public Form Form { get; }

        protected override void Select()
        {
            // Runs the selection without awaiting; DoNotAwait is given the host logger.
            this.SelectAsync().DoNotAwait(this.Host.Logger);
        }

        public async Task SelectAsync()
        {
            if (this.IsSelectable)
            {
                // Deselecting restores the siblings. Every FormFilterOption under the parent, this
                // one included, becomes visible and unselected, and a FormFilterOption parent
                // becomes the selected option again.
                if (this.IsSelected)
                {
                    this.IsSelected = false;
                    if (this.Parent != null)
                    {
                        foreach (var f in this.Parent.Children.OfType<FormFilterOption>())
                        {
                            f.IsVisible = true;
                            f.IsSelected = false;
                        }

                        if (this.Parent is FormFilterOption)
                        {
                            this.Parent.IsSelected = true;
                            this.Parent.IsSelectable = true;
                        }
                    }
                    this.IsToggled = false;
                    this.Host.InvalidateAppliedFilters();
                }
                else
                {
                    this.IsSelected = true;
                    this.IsToggled = true;

                    // Only one level is active at a time, so a FormFilterOption parent is
                    // deselected and blocked from selection while a child is chosen.
                    if (this.Parent is FormFilterOption f)
                    {
                        f.IsSelected = false;
                        f.IsSelectable = false;
                    }

                    var selectHandled = false;
                    if (!this._fetchedChildren)
                        selectHandled = await this.FetchChildren();
                    // When the fetch found exactly one child, that child has handled the
                    // selection, so the host is not told about this form.
                    if (!selectHandled)
                        this.Host.SelectFormType(this.Form);
                }
            }
            else if (this.Children?.Count > 0)
            {
                // A non-selectable option with loaded children becomes selectable again and
                // reports its form to the host.
                this.IsSelected = true;
                this.IsToggled = true;
                this.IsSelectable = true;

                this.Host.SelectFormType(this.Form);
            }
        }

        /// <summary>
        /// Loads child forms on a worker thread and returns true when there is exactly one child.
        /// When autoSelect is true, that child is selected as well. The trait filter group is
        /// created once per option.
        /// </summary>
        internal async Task<bool> FetchChildren(bool autoSelect = true)
        {
            var selectHandled = false;
            this._fetchedChildren = true;
            this.IsLoading = true;
            if (this._traitFilters == null)
            {
                this._traitFilters = new TraitFilterGroup(this);
                this.App.InvokeOnUI(() =>
                {
                    this.Host.FilterOptions.Add(this._traitFilters);
                });
            }

            await Task.Run(async () =>
            {
                var children = await this.Storage.GetChildForms(this.Form);
                if (children != null && children.Count > 0)
                {
                    this.Children = children.Select(child => new FormFilterOption(this, child, this.Storage, this.App))
                        .ToList<FilterOption>();
                    // A single child is treated as the effective choice; with autoSelect false,
                    // the caller only learns that selection would be handled.
                    if (this.Children.Count == 1)
                    {
                        selectHandled = true;
                        if (autoSelect)
                        {
                            if (this.Children[0] is FormFilterOption fl)
                                await fl.SelectAsync();
                            else
                                this.Children[0].SelectedCommand.Execute(null);
                        }
                    }
                }

                // Reached whether or not children were found, so loading always ends and the
                // expander is hidden.
                this.DisplayExpander = false;
                this.IsLoading = false;
            });
            return selectHandled;
        }
        
        public override bool IsSelected
        {
            get => base.IsSelected;
            set
            {
                // Keeps this option's trait filter group visible exactly while the option is
                // selected.
                base.IsSelected = value;
                if (this._traitFilters != null)
                {
                    this._traitFilters.IsVisible = value;
                }
            }
        }

        /// <summary>
        /// Recursively aligns the subtree with the given form and returns true if this option or
        /// any descendant matches. Unloaded children are fetched synchronously only when
        /// fetchChildren is set and the form is a descendant, so a matching form deeper in the tree
        /// can still be reached.
        /// </summary>
        internal bool Select(Form form, bool fetchChildren = false)
        {
            var childSelected = false;

            var isForm = this.Form == form;

            if (!this._fetchedChildren)
            {
                this.Host.Logger.Debug($"Children for '{this.Text}' not loaded when '{form.Name}' was selected");
                if (fetchChildren &&
                    this.Storage.IsDescendent(form, this.Form.Id))
                {
                    this.Host.Logger.Debug($"Fetching children for '{this.Text}'");
                    this.FetchChildren(false).Wait();
                }
            }

            if (this.Children != null)
            {
                foreach (var filter in this.Children.OfType<FormFilterOption>())
                {
                    var selected = filter.Select(form, fetchChildren);
                    if (selected)
                        childSelected = true;

                    // Children stay visible under the matched form itself, and along the path that
                    // leads to it.
                    if (isForm || selected)
                        filter.IsVisible = true;
                }
            }

            if (isForm)
            {
                this.IsSelected = true;
                this.IsSelectable = true;
                this.IsToggled = true;
                return true;
            }

            // Options with a parent form are hidden when they are not on the matched path;
            // top-level options stay visible.
            if (this.Form.ParentId != null)
                this.IsVisible = false;
            this.IsToggled = childSelected;
            this.IsSelected = false;
            return childSelected;
        }

        /// <summary>
        /// Lists selected forms depth-first, each option before its descendants, so a selected form
        /// and a selected descendant both appear.
        /// </summary>
        public IEnumerable<Form> GetFormFilters()
        {
            var forms = new List<Form>();
            if (this.IsSelected)
            {
                forms.Add(this.Form);
            }

            if (this.Children != null)
            {
                foreach (var filter in this.Children.OfType<FormFilterOption>())
                {
                    forms.AddRange(filter.GetFormFilters());
                }
            }

            return forms;
        }
    }
}
