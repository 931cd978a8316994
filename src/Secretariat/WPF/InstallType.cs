/*
 * Installer actions and install scopes.
 */
namespace Secretariat.WPF
{
    public enum InstallType
    {
        Install,
        Upgrade,
        Repair,
        Uninstall
    }

    public enum InstallLevel
    {
        ThisUserOnly,
        AllUsers
    }
}
