/*
 * Top-level menu destinations, with Home as the zero value.
 */
namespace Secretariat.Core.ViewModel
{
    public enum MenuItems
    {
        Home,
        Setup,
        About,
        Search,
        New,
        Start,
        Reports
    }
}
