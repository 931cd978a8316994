/*
 * Fixed user and tenant identifiers grouped under authentication constants.
 */
namespace Secretariat.Core
{
    public static class CoreConstants
    {
        public static class AuthenticationConstants
        {
            public const string TestUserId = "TestUser";
            public const string TestTenantId = "TestTenant";
        }
    }
}
