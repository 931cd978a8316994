/*
 * List transition animations: none, slide in, or slide back.
 */
namespace Secretariat.Core.ViewModel
{
    public enum ListAnimationType
    {
        None,
        SlideIn,
        SlideBack
    }
}
