/*
 * Value subtypes for TraitGroup data, with Default as its sole member.
 */
namespace Secretariat.Core.Model
{
    public enum TraitGroupValueTypes
    {
        Default
    }
}
