/*
 * Application-scoped link to an ultrasound source, with separate start and stop for the link and
 * for its WiFi. It raises an event for each received image and tracks presence, the access point
 * name and the time elapsed since the last image. GetStatus returns a status string and gives its
 * category through an out parameter, and each state change has its own event.
 */
using System;
using Secretariat.Core.Model;

namespace Secretariat.Core.Zenbevia
{
    /// <summary>
    /// Scope: application
    /// </summary>
    public interface IZenbeviaCommunication
    {
        bool IsStarted { get; }

        void Start();

        void Stop();

        bool IsWifiStarted { get; }

        void StartWifi();

        /// <summary>
        /// This overload takes softStart and returns a bool, unlike the parameterless StartWifi.
        /// </summary>
        bool StartWifi(bool softStart);

        void StopWifi();

        event EventHandler<ImageReceivedEventArgs> ImageReceived;

        bool? IsUltrasoundPresent { get; }

        string AccessPointName { get; set; }

        TimeSpan ElapsedFromReceivedImage { get; }

        string GetStatus(out ZenbeviaStatusType type);

        event EventHandler IsUltrasoundPresentChanged;

        event EventHandler AccessPointNameChanged;

        event EventHandler WifiStartedChanged;

        event EventHandler IsStartedChanged;

        /// <summary>
        /// Raised with HandledEventArgs, so a handler can report whether it handled the prompt.
        /// </summary>
        event EventHandler<HandledEventArgs> ShowCustomNamePrompt;
    }
}
