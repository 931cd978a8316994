/*
 * Adds no members; all behavior comes from TraitFilterControlViewModel and the host passed to it.
 */
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel.Filtering
{
    public class DateRangeFilterControl : TraitFilterControlViewModel
    {
        public DateRangeFilterControl(TraitFilterViewModel host) : base(host)
        {
        }
    }
}
