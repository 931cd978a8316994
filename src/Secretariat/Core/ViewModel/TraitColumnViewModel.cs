/*
 * Builds a tree of selectable columns from the traits of a form. A column whose trait carries a
 * form id loads that form in the background and, on demand, turns the form's traits into child
 * columns; only roots and their direct children fetch, so the tree stops at three levels. Parents
 * subscribe to their children's PropertyChanged, so selection changes bubble up through
 * HasSelectedChildren, and expanding a column hides its siblings. GetTraitPath links a column's
 * chain of parents into a path from the root down.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

using Mvvm.Core.Notification;

using Secretariat.Core.Model;

using ILogger = LorroMex.Logging.ILogger;

namespace Secretariat.Core.ViewModel
{
    public class TraitColumnViewModel : ViewModelBase
    {
        public FormTrait FormTrait { get; }
        public IDataStorage Storage { get; }
        public ILogger Logger { get; }

        private bool _isVisible = true;

        /// <summary>
        /// When the trait points at a form, InvalidateForm runs on the thread pool without being
        /// awaited, so Form, ChildrenColor, ChildIcon and CanHaveChildren fill in later, possibly
        /// from a background thread.
        /// </summary>
        public TraitColumnViewModel(FormTrait formTrait, IDataStorage storage, ILogger logger, TraitColumnViewModel parent)
        {
            FormTrait = formTrait;
            Storage = storage;
            Logger = logger;
            Name = ReservedFormTrait.GetTraitName(formTrait);

            Parent = parent;

            if (ReservedMetaData.GetFormDataTraitFormId(formTrait) != null)
            {
                Task.Run(() =>
                {
                    InvalidateForm().DoNotAwait(Logger, true);
                    return;
                });
            }
        }
        public TraitColumnViewModel Parent { get; }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                Set(ref _isVisible, value);
            }
        }

        public string Name { get; }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set { Set(ref _isSelected, value); }
        }

        /// <summary>
        /// Recursive: true when any descendant at any depth is selected; null Children gives false.
        /// </summary>
        public bool HasSelectedChildren => Children != null &&
                                           Children.Any(c => c.IsSelected || c.HasSelectedChildren);

        private RelayCommand _toggleCommand;

        public RelayCommand ToggleColumnCommand => _toggleCommand ?? (_toggleCommand = new RelayCommand(ToggleSelected, false));

        private IList<TraitColumnViewModel> _children;
        public IList<TraitColumnViewModel> Children
        {
            get { return _children; }
            set
            {
                if (Set(ref _children, value))
                {
                    RaisePropertyChanged(nameof(CanHaveChildren));
                }
            }
        }

        /// <summary>
        /// Called by a child after its selection toggles. If no child here is still selected while
        /// this column is expanded and its parent still reports a selection, the column collapses
        /// and every sibling becomes visible again.
        /// </summary>
        protected void NotifyHasSelectedChildrenChanged()
        {
            RaisePropertyChanged(nameof(HasSelectedChildren));
            if (!HasSelectedChildren)
            {
                if (ShowChildren && Parent?.HasSelectedChildren == true)
                {
                    ShowChildren = false;
                    foreach (var child in Parent.Children)
                    {
                        child.IsVisible = true;
                    }
                }
            }
        }

        private string _childrenColor = "#FFFFFFFF";
        public string ChildrenColor
        {
            get { return _childrenColor; }
            set { Set(ref _childrenColor, value); }
        }
        private AppIcon _childIcon;

        public AppIcon ChildIcon
        {
            get { return _childIcon; }
            set { Set(ref _childIcon, value); }
        }
        private bool _showChildren;

        public bool ShowChildren
        {
            get { return _showChildren; }
            set { Set(ref _showChildren, value); }
        }

        private RelayCommand _toggleChildrenCommand;

        public RelayCommand ToggleChildrenCommand => _toggleChildrenCommand ?? (_toggleChildrenCommand = new RelayCommand(ToggleShowChildren, false));

        /// <summary>
        /// Expanding hides every sibling and collapsing shows them again; Parent.Children is
        /// non-null for columns built by CreateAndSetColumn, because the list is assigned before
        /// they are added.
        /// </summary>
        private async void ToggleShowChildren()
        {
            ShowChildren = !ShowChildren;
            await InvalidateChildren();
            if (Parent != null)
            {
                foreach (var c in Parent.Children)
                {
                    if (c != this)
                    {
                        c.IsVisible = !ShowChildren;
                    }
                }
            }
        }

        private void ToggleSelected()
        {
            IsSelected = !IsSelected;
            Parent?.NotifyHasSelectedChildrenChanged();
        }

        /// <summary>
        /// Runs only when the trait is not yet loaded or is a FormData trait and no children exist
        /// yet; the fetch runs on the thread pool.
        /// </summary>
        public async Task InvalidateChildren()
        {
            //Tmp hack
            if ((FormTrait.Trait == null || FormTrait.Trait.DataType == DataType.FormData) && Children == null)
            {
                await Task.Run(async () => await FetchChildren());
            }
        }

        private bool _canHaveChildren;
        /// <summary>
        /// _canHaveChildren is set only for root columns whose form loaded; any other column
        /// reports true only once it holds children.
        /// </summary>
        public bool CanHaveChildren => _canHaveChildren || (Children != null && Children.Count > 0);

        public Form Form { get; private set; }

        private async Task FetchChildren()
        {
            if(Children != null)
            {
                Logger.Debug("Children were fetched previously");
                return;
            }

            //Don't fetch children on child columns
            if (Parent?.Parent != null)
            {
                // Trace: a root has no Parent and its children have a null Parent.Parent, so both
                // fetch; a grandchild returns here.
                return;
            }

            // Later steps read FormTrait.Trait.DataType, so a missing trait is resolved from
            // storage by its id.
            if (FormTrait.Trait == null)
            {
                FormTrait.Trait = await Storage.LookupAsync<Trait>(FormTrait.TraitId);
            }

            if (FormTrait.Trait.DataType == DataType.FormData)
            {
                {
                    // The constructor's background load may not have finished, so the form is
                    // loaded here; if none is found Children stays null and a later call can try
                    // again.
                    if (Form == null)
                    {
                        await InvalidateForm();
                        if (Form == null)
                        {
                            return;
                        }
                    }

                    List<TraitColumnViewModel> childColumns;
                    childColumns = new List<TraitColumnViewModel>();
                    // The list goes into the field before the await, bypassing the Children
                    // setter, so a call arriving during GetFormTraits sees non-null Children and
                    // stops.
                    _children = childColumns;
                    var childTraits = await Storage.GetFormTraits(Form);

                    if (childTraits != null)
                    {
                        childColumns.AddRange(childTraits.Select(CreateAndSetColumn));
                    }

                    RaisePropertyChanged(nameof(Children));
                }
            }
        }

        /// <summary>
        /// Blocks on Result when the trait is missing, reuses this column's Form object when the
        /// ids match, and subscribes to the child so its selection changes reach this column.
        /// </summary>
        private TraitColumnViewModel CreateAndSetColumn(FormTrait f)
        {
            if (f.Trait == null)
            {
                f.Trait = Storage.LookupAsync<Trait>(f.TraitId).Result;
            }

            if (f.FormId == Form?.Id)
            {
                f.Form = Form;
            }
            var vm = new TraitColumnViewModel(f, Storage, Logger, this);
            vm.PropertyChanged += OnChildPropertyChanged;
            return vm;
        }

        /// <summary>
        /// Each ancestor re-raises HasSelectedChildren through this same handler, so a selection
        /// deep in the tree climbs to the root.
        /// </summary>
        private void OnChildPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(IsSelected)) || e.PropertyName.Equals(nameof(HasSelectedChildren)))
            {
                RaisePropertyChanged(nameof(HasSelectedChildren));
            }
        }

        /// <summary>
        /// No form id or no matching form leaves every property unchanged; only a root column gets
        /// _canHaveChildren.
        /// </summary>
        private async Task InvalidateForm()
        {
            var formId = ReservedMetaData.GetFormDataTraitFormId(FormTrait);
            if (formId != null)
            {
                Form = await Storage.LookupAsync<Form>(formId);
                if(Form != null)
                {
                    ChildrenColor = Form.Color;
                    ChildIcon = ReservedForms.GetIcon(Form);
                    if (Parent == null)
                    {
                        _canHaveChildren = true;
                    }
                    RaisePropertyChanged(nameof(CanHaveChildren));
                }
            }
        }

        /// <summary>
        /// Trace for column C under B under root A: the list becomes C, B, A; each ancestor node's
        /// Next points to the node below and that node's Previous points back up; A's node is
        /// returned, so callers walk Next from A to C. A root column returns null.
        /// </summary>
        public FormDataColumnPath GetTraitPath()
        {
            if (Parent == null)
            {
                return null;
            }

            var curColumn = Parent;

            var pathHistory = new List<FormDataColumnPath>
            {
                new FormDataColumnPath(FormTrait.Trait, null, null )
                {
                    // The leaf node takes its icon and color from its direct parent, and each
                    // ancestor node from that ancestor's own parent, so the root's node gets none.
                    ParentIcon = curColumn?.ChildIcon,
                    ParentColor = curColumn?.ChildrenColor
                }
            };
            while (curColumn != null)
            {
                var next = pathHistory.Last();
                var curTrait = new FormDataColumnPath(curColumn.FormTrait.Trait, null, next)
                {
                    ParentIcon = curColumn.Parent?.ChildIcon,
                    ParentColor = curColumn.Parent?.ChildrenColor
                };
                next.Previous = curTrait;
                pathHistory.Add(curTrait);
                curColumn = curColumn.Parent;
            }
            var childPath = pathHistory.Last();
            if (childPath.Next == null && pathHistory.Count > 1)
            {
                childPath.Next = pathHistory[pathHistory.Count - 2];
            }
            return childPath;
        }
    }
}
