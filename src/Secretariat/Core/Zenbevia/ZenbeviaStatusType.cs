namespace Secretariat.Core.Zenbevia
{
    /// <summary>
    /// Each status comes back through the out parameter of IZenbeviaCommunication.GetStatus.
    /// </summary>
    public enum ZenbeviaStatusType
    {
        Unknown,
        /// <summary>
        /// The probe has been detected and can supply images.
        /// </summary>
        UltrasoundDetected,

        /// <summary>
        /// Implicit. Also means ultrasound is stopped and that we can no longer get images
        /// </summary>
        WiFiStopped,

        /// <summary>
        /// Implicit. Also means ultrasound is stopped and that we can no longer get images
        /// </summary>
        WiFiStarted
    }
}
