/*
 * Fixed names, product id and server address used across the application.
 */
namespace Secretariat.WPF.Properties
{
    public static class Resources
    {
        public const string AppName = "Cylefen";
        public const string AppNameCombined = "Cylefen";
        public const string CompanyNameCombined = "ELBELIA";
        public const string CompanyWebsite = "https://elbelia.example/";
        public const string ProductID = "Cylefen";
        /// <summary>
        /// Base address of the license server.
        /// </summary>
        public const string LicenseServerUrl = "http://127.0.0.1:5090";
    }
}
