/*
 * Value subtypes for Number data: Default, List, Rating and Slider.
 */
namespace Secretariat.Core.Model
{
    public enum NumberValueTypes
    {
        Default,
        List,
        Rating,
        Slider
    }
}
