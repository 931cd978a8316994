/*
 * Tenant record: a data object with name, email and phone fields.
 */
using Secretariat.Core.Model;

namespace Secretariat.Shared.Model
{
    public sealed class Tenant : DataObject
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
    }
}
