namespace Secretariat.Core.Services
{
    /// <summary>
    /// Scope: application
    /// </summary>
    public interface IMachineIdProvider
    {
        /// <summary>
        /// Identifies this device.
        /// </summary>
        string GetMachineId();

        /// <summary>
        /// User name as known to this device.
        /// </summary>
        string GetUserName();
    }
}
