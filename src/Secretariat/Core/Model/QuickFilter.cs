/*
 * Pairs a form data query with the column types and titles to display.
 */
namespace Secretariat.Core.Model
{
    public struct QuickFilter
    {
        public FormDataQuery Query { get; set; }
        public (FormDataColumnHeaderType type, string title)[] VisibleColumns { get; set; }
    }
}
