namespace Secretariat.Core.Services
{
    /// <summary>
    /// Scope: application
    /// </summary>
    public interface IMachineIdProvider
    {
        /// <summary>
        /// Identifies this device.
        /// Supplies the id sent with login and tenant creation requests.
        /// </summary>
        string GetMachineId();

        /// <summary>
        /// User name as known to this device.
        /// </summary>
        string GetUserName();
    }
}
