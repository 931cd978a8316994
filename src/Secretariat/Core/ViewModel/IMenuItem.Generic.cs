/*
 * Menu item with a covariant Key, so IMenuItem<Derived> converts to IMenuItem<Base>.
 */
namespace Secretariat.Core.ViewModel
{
    public interface IMenuItem<out T> : IMenuItem
    {

        T Key { get; }
    }
}
