namespace Secretariat.Core.Data
{
    /// <summary>
    /// Cache behavior enumerations
    /// </summary>
    public enum CacheBehavior
    { 
        /// <summary>
        /// If a file is not found locally it will be downloaded from the cloud if one exists.
        /// Additionally, any file access will check the cloud for a more recent version of the
        /// file. If one exists and is more recent, it will be downloaded instead.
        /// </summary>
        Standard,

        /// <summary>
        /// Files are downloaded on an as needed basis but are never removed unless the user
        /// removes them. `Push` calls will only affect files that have not been synchronized.
        /// </summary>
        KeepUnsynchronizedOnly
    }
}
