/*
 * Request to create a tenant with name, password, email and machine id.
 */
namespace Secretariat.Shared.Model
{
    public class CreateTenantRequest
    {
        public string Name { get; set; }
        public string Password { get; set; }

        public string MachineId { get; set; }
        public string Email { get; set; }
    }
}
