/*
 * Sort orders for searches; Name is 0 and is the SearchFormData default.
 */
namespace Secretariat.Core.Model
{
    public enum SortOption
    {
        Name,
        Created,
        Updated,
        Smart
    }
}
