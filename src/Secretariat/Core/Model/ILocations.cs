namespace Secretariat.Core.Model
{
    public interface ILocations
    { 
        /// <summary>
        /// The root path for all users to write application data to
        /// </summary>
        /// <value>All users app data root.</value>
        string AllUsersAppDataRoot { get; }

        /// <summary>
        /// The root path for local user's application data
        /// </summary>
        /// <value>The local user app data root.</value>
        string LocalUserAppDataRoot { get; }

        /// <summary>
        /// The license server address, kept apart from ServerUrl.
        /// </summary>
        string LicenseServerUrl { get; }

        string ServerUrl { get; } 

        /// <summary>
        /// Launches the file at the given path with the platform's process launcher.
        /// </summary>
        void StartProcess(string filepath);
    }
}
