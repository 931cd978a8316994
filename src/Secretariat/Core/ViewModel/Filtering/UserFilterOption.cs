/*
 * A selectable filter entry for one user, labelled with the username. Each selection flips its
 * selected state and calls the host's InvalidateAppliedFilters.
 */
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel.Filtering
{
    public class UserFilterOption : FilterOption
    {
        public User User { get; }

        public FilterOption Parent { get; }

        public UserFilterOption(User user, FilterOption parent, FilterOptionsViewModel host) : base(host, user.Username, AppIcon.Person)
        {
            User = user;
            Parent = parent;
            this.IsSelectable = true;
            base.DisplayExpander = false;
        }

        protected override void Select()
        {
            this.IsSelected = !IsSelected;
            Host.InvalidateAppliedFilters();
        }
    }
}
