/*
 * Value subtypes for Decimal data: Default (0) or List (1).
 */
namespace Secretariat.Core.Model
{
    public enum DecimalValueTypes
    {
        Default,
        List
    }
}
