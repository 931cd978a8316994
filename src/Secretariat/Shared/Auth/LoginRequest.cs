using System.Linq;

namespace Secretariat.Shared.Auth
{
    /// <summary>
    /// Credentials sent to log in, scoped to a tenant name.
    /// </summary>
    public class LoginRequest
    {
        public string Password { get; set; }

        /// <summary>
        /// An ID unique to the machine, tablet or phone, that the login comes from.
        /// </summary>
        public string MachineId { get; set; }

        public string TenantName { get; set; }

        public string UserName { get; set; }
    }
}
