/*
 * Request to start a password reset for the named tenant.
 */
namespace Secretariat.Shared.Auth
{
    public class PasswordResetRequestRequest
    {
        public string TenantName { get; set; }
    }
}
