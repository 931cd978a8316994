/*
 * Result of a login: the tenant, the user and an issued token.
 */
using Secretariat.Core.Model;
using Secretariat.Shared.Model;

namespace Secretariat.Shared.Auth
{
    public class LoginResponse
    {
        public Tenant Tenant { get; set; }
        public string Token { get; set; }
        public User User { get; set; }
    }
}
