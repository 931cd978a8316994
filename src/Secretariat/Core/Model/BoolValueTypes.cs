/*
 * Value subtypes for Bool data, with Default as its sole member.
 */
namespace Secretariat.Core.Model
{
    public enum BoolValueTypes
    {
        Default
    }
}
