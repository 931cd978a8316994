/*
 * Shows one trait of a form as a row in an editing table, with its name, type, required and hidden
 * flags, and a per-row menu to reorder, toggle, edit or delete it. The toggles flip the FormTrait
 * flag, refresh the matching menu entry and pass the change to the parent's storage. Reordering
 * gives the row a new sort order and asks the parent to re-sort, while Invalidate takes the
 * current row order and shows only the move entries that fit the row's position. Deletion asks the
 * user to confirm, checks this form and its sub-forms for existing data, then removes the form
 * trait and, if the user agrees, the same trait from the sub-forms and the trait itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using LorroMex.Util;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;
using Secretariat.Core.Util;

namespace Secretariat.Core.ViewModel
{
    public class EditFormTraitViewModel : RowDataViewModel<FormTraitViewModel>
    {
        public EditFormViewModel Parent { get; }

        public IDataStorage Storage => Parent.Storage;

        public string Hidden => FormTrait.Hidden ? "Yes" : "No";

        public string Required => FormTrait.Required ? "Yes" : "No";

        /// <summary>
        /// A reserved trait's name takes precedence; the Trait's own name is used only when
        /// GetTraitName returns null.
        /// </summary>
        public string Name => ReservedFormTrait.GetTraitName(FormTrait)
                              ?? Trait.Name;

        public string Description => Trait.Description;

        /// <summary>
        /// Column headers passed to the base row; TypeHeader is not among them, even though the
        /// constructor fills a Type value.
        /// </summary>
        public static IList<string> Headers { get; } =
            new List<string>
            {
                NameHeader, RequiredHeader, HiddenHeader, MoreHeader
            };

        public Trait Trait => Result.Trait;
        public FormTrait FormTrait => Result.FormTrait;

        public const string NameHeader = "Name";
        public const string TypeHeader = "Type";
        public const string RequiredHeader = "Required";
        public const string HiddenHeader = "Hidden";

        public const string MoreHeader = "More";
        private readonly MenuItem _moveBottom;
        private readonly MenuItem _moveDown;
        private readonly MenuItem _moveTop;
        private readonly MenuItem _moveUp;

        private readonly MenuItem _toggleHideItem;

        private readonly MenuItem _toggleRequiredItem;

        /// <summary>
        /// Set for about half a second after a move, so the view can mark the row that just
        /// changed.
        /// </summary>
        private bool _justUpdated;
        private IEnumerable<MenuItem> _menuItems;

        public EditFormTraitViewModel(EditFormViewModel parent, FormTraitViewModel result)
            : base(result, Headers)
        {
            Parent = parent;
            
            // These cell values are captured once here; later toggles raise changes for Required
            // and Hidden but do not rewrite RowValues.
            var values = new Dictionary<string, string>
            {
                [NameHeader] = Name,
                [TypeHeader] = Trait.ToDisplayTypeName(),
                [RequiredHeader] = FormTrait.Required ? "Yes" : "No",
                [HiddenHeader] = FormTrait.Hidden ? "Yes" : "No"
            };

            RowValues = values;
            // Each menu item must exist before its Invalidate call, because that call sets the
            // item's text and icon from the current flag.
            _toggleHideItem = new MenuItem(ToggleHide, "Hide", AppIcon.None);
            InvalidateHideState();
            _toggleRequiredItem = new MenuItem(ToggleRequired, "Make required", AppIcon.None);
            InvalidateRequiredState();

            _moveTop = new MenuItem(MoveTop, "Move Top", AppIcon.Top);
            _moveUp = new MenuItem(MoveUp, "Move Up", AppIcon.Up);
            _moveDown = new MenuItem(MoveDown, "Move Down", AppIcon.Down);
            _moveBottom = new MenuItem(MoveBottom, "Move Bottom", AppIcon.Bottom);

            MenuItems = new List<MenuItem>
            {
                _moveTop,
                _moveUp,
                _moveDown,
                _moveBottom,
                _toggleHideItem,
                _toggleRequiredItem,
                new MenuItem(Edit, "Edit", AppIcon.Pencil),
                new MenuItem(Delete, "Delete", AppIcon.Trash)
            };
        }
        

        public IEnumerable<MenuItem> MenuItems
        {
            get => _menuItems;
            set => Set(ref _menuItems, value);
        }

        public bool JustUpdated
        {
            get => _justUpdated;
            set => Set(ref _justUpdated, value);
        }

        private void Delete(MenuItem obj)
        {
            // Nothing is deleted here; only the warning's Delete action reaches ConfirmDelete.
            UserNotification.SendWarning(
                $"Are you sure you want to delete {Name} from the {Parent.Name} form?",
                "Delete " + Name,
                UserNotificationAction.ForAction(ConfirmDelete, "Delete"),
                UserNotificationAction.NoOp("Cancel"));
        }

        private async void ConfirmDelete()
        {
            // The progress message stays up while the whole delete chain, including any sub-form
            // prompt, runs on a worker thread.
            var msg = ProgressMessage.Show();
            await Task.Run(async () =>
            {
                // ChildForms keys are the sub-forms; a null ChildForms passes a null array, so no
                // sub-form is checked. A false result reloads the parent form.
                if (!await DeleteFormTrait(Storage,
                        FormTrait,
                        Name,
                        Parent.Name,
                        Parent.ChildForms?.Select(f => f.Key).ToArray()))
                {
                    await Parent.Load();
                }
            });
            msg.Hide();
        }

        /// <summary>
        /// Returns true when this form trait already has data and nothing is deleted, or when the
        /// trait was removed from all sub-forms. Returns false when a sub-form holds data, when
        /// there are no sub-forms, or when the user declines the sub-form delete. Example: for two
        /// sub-forms with no data and Delete All chosen, it deletes the form trait, then each
        /// sub-form's copy, then the Trait.
        /// </summary>
        public static async Task<bool> DeleteFormTrait(IDataStorage storage, FormTrait formTrait, string name, string formName,
            [CanBeNull] params Form[] children)
        {
            var hasData = await storage.HasData(formTrait);
            if (hasData)
            {
                UserNotification.SendError(
                    $"{formName} form data already exists for {name} so it cannot be deleted. Consider hiding this field instead.",
                    "Cannot Delete " + name);
                return true;
            }

            // Every sub-form is checked before anything is deleted, so a single sub-form with data
            // stops the whole delete.
            if (children != null)
            {
                // The Trait is needed to match sub-form traits by Id, so it is loaded from storage
                // when it is not already attached.
                if (formTrait.Trait == null)
                {
                    formTrait.Trait = await storage.LookupAsync<Trait>(formTrait.TraitId);
                }
                foreach (var child in children)
                {
                    var childFormTrait = await GetFormTrait(formTrait.Trait, storage, child);
                    if (childFormTrait != null)
                    {
                        if (await storage.HasData(childFormTrait))
                        {
                            UserNotification.SendWarning(
                                $"Child form '{child.Name}' has existing data for {name} so it cannot be deleted. Consider hiding this field instead.",
                                "Cannot Delete " + name);
                            return false;
                        }
                    }
                }
            }

            await storage.Delete(formTrait);
            // The sub-form prompt appears only when there are sub-forms and a Trait to match them
            // against.
            if (children != null && children.Length > 0 && formTrait.Trait != null)
            {
                var deleteFromAll = await DeleteFromChildren(storage, formTrait, formName, children);
                if (deleteFromAll)
                {
                    storage.Logger.Info("Deleting trait " + formTrait.Trait.Name);
                    // The shared Trait itself is removed only after the sub-form copies were
                    // handled and DeleteAll reported success.
                    await storage.Delete(formTrait.Trait);
                }

                return deleteFromAll;
            }

            return false;
        }

        /// <summary>
        /// Blocks until the user picks one of the two actions, then returns true only if Delete All
        /// ran and DeleteAll reported success.
        /// </summary>
        private static async Task<bool> DeleteFromChildren(IDataStorage storage, FormTrait formTrait, string formName,
            [NotNull] Form[] children)
        {
            var result = false;
            var awaitingCompletion = true;
            var msg = BlockingUserNotification.SendWarning(
                $"Do you want to delete this field from all {formName} form types?",
                $"Delete From All {formName}Forms?",
                UserNotificationAction.ForAction( async delegate
                {
                    result = await DeleteAll(formTrait.Trait, children, storage);
                    awaitingCompletion = false;
                }, "Delete All"),
                UserNotificationAction.ForAction(() =>
                {
                    awaitingCompletion = false;
                    result = false;
                }, "Don't delete from sub-forms"));
            // The worker waits for the notification, then polls every 10 ms, because the async
            // Delete All action clears awaitingCompletion only after DeleteAll finishes.
            await Task.Run(() =>
                {
                    msg.Wait();
                    while (awaitingCompletion)
                    {
                        Task.Delay(10).Wait();
                    }
                    return result;
                });
            return result;
        }

        /// <summary>
        /// Recurses through each sub-form's own sub-forms via DeleteFormTrait, so each nested level
        /// may show its own data checks and prompts. Sub-forms without this trait are skipped.
        /// </summary>
        private static async Task<bool> DeleteAll(Trait trait,
            [NotNull] Form[] children,
            IDataStorage storage)
        {
            var result = true;
            foreach (var child in children)
            {
                var childFormTrait = await GetFormTrait(trait, storage, child);
                if (childFormTrait != null)
                {
                    var traitName = trait.Name;
                    var formName = child.Name;
                    var childChildren = await storage.GetChildForms(child);
                    var deleteResult = await DeleteFormTrait(storage, childFormTrait, 
                        traitName, 
                        formName, 
                        childChildren.ToArray());

                    // A sub-form with no sub-forms of its own returns false after a completed
                    // delete, so only nested results count against the outcome.
                    if (!deleteResult && childChildren.Any())
                    {
                        result = false;
                    }
                }
            }

            return result;
        }

        private static async Task<FormTrait> GetFormTrait(Trait trait, IDataStorage storage, Form child)
        {
            // Matches by TraitId and yields null when the sub-form does not include the trait;
            // trait must not be null.
            return (await storage.GetFormTraits(child)).FirstOrDefault(t => t.TraitId == trait.Id);
        }

        private void Edit(MenuItem obj)
        {
            new EditFormTraitMessage(FormTrait).Show();
        }

        private void ToggleRequired(MenuItem obj)
        {
            // The flag is flipped and the menu refreshed before the change is passed to storage.
            FormTrait.Required = !FormTrait.Required;
            InvalidateRequiredState();
            Storage.Update(FormTrait);
        }

        private void InvalidateRequiredState()
        {
            _toggleRequiredItem.Text = FormTrait.Required ? "Make unrequired" : "Make required";
            _toggleRequiredItem.Icon =FormTrait.Required ? AppIcon.Checked : AppIcon.Unchecked;
            RaisePropertyChanged(()=>Required);
        }

        private void ToggleHide(MenuItem obj)
        {
            FormTrait.Hidden = !FormTrait.Hidden;
            InvalidateHideState();
            Storage.Update(FormTrait);
        }

        private void InvalidateHideState()
        {
            _toggleHideItem.Text = FormTrait.Hidden ? "Unhide" : "Hide";
            _toggleHideItem.Icon = FormTrait.Hidden ? AppIcon.Checked : AppIcon.Unchecked;
            RaisePropertyChanged(()=>Hidden);
        }

        private void MoveBottom(MenuItem obj)
        {
            // Twice the row count is used as the new order; for example, 5 traits give order 10.
            var newPos = Parent.FormTraits.Count*2;
            UpdateSortOrder(newPos);
        }

        private void UpdateSortOrder(int order)
        {
            // When the FormTrait belongs to a different form than the one being edited, the order
            // is also recorded in the edited form's metadata under the trait's Id.
            if (Parent.Form.Id != FormTrait.FormId)
            {
                Parent.Form.MetaData.AddTraitSortOrder(FormTrait.TraitId, order);
            }
            FormTrait.SortOrder = order;
            Parent.SortFormTraits();
            JustUpdated = true;
            // A worker clears JustUpdated after 500 ms, so a second move inside that window is
            // cleared by the first timer.
            Task.Run(() =>
            {
                Task.Delay(500).Wait();
                JustUpdated = false;
            });
        }

        private void MoveTop(MenuItem obj)
        {
            // -1 sorts ahead of any order of zero or more.
            UpdateSortOrder(-1);
        }

        private void MoveUp(MenuItem obj)
        {
            // A missing order counts as 0; for example, order 4 becomes 1, and no order becomes
            // -3.
            UpdateSortOrder((FormTrait.SortOrder??0) - 3);
        }

        private void MoveDown(MenuItem obj)
        {
            UpdateSortOrder((FormTrait.SortOrder ?? 0) + 3);
        }

        public void Invalidate(List<EditFormTraitViewModel> order)
        {
            if (order == null)
            {
                return;
            }

            // IndexOf returns -1 for a row not in the list, which hides Move Up and Move Top; a
            // one-row list hides all four move entries.
            var i = order.IndexOf(this);
            _moveUp.IsVisible = _moveTop.IsVisible = i > 0;
            _moveDown.IsVisible = _moveBottom.IsVisible = i < order.Count - 1;
        }
    }
}
