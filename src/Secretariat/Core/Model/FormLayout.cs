/*
 * Layout options for a form; Default is 0, the enum's default value.
 */
namespace Secretariat.Core.Model
{
    public enum FormLayout
    {
        Default,
        SingleEntrySpreadsheet,
        MultiEntrySpreadsheet,
        Complex
    }
}
