/*
 * Request to check a password reset token for a tenant.
 */
namespace Secretariat.Shared.Auth
{
    public class PasswordResetTokenValidateRequest
    {
        public string TenantName { get; set; }
        public string Token { get; set; }
    }
}
