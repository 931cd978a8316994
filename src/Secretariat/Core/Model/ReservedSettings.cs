/*
 * Keys for reserved settings; QuickFilter is stored under "Filter", not under its constant name.
 */
namespace Secretariat.Core.Model
{
    public static class ReservedSettings
    {
        public const string QuickFilter = "Filter";
        public const string SeedData = "SeedData";
    }
}
