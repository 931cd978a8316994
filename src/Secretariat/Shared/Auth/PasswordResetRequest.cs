/*
 * Request to set a new password using a reset token.
 */
namespace Secretariat.Shared.Auth
{
    public class PasswordResetRequest
    {
        public string NewPassword { get; set; }
        public string TenantName { get; set; }
        public string Token { get; set; }
    }
}
