/*
 * Coordinates the side that receives images. Start hands this object to JuniperSideTools as the
 * hosted IJuniperSideService and relays its presence changes, and SendImage turns each incoming
 * image into an ImageReceived event with user notices. Separately, StartWifi and StopWifi manage a
 * Windows hosted WiFi network through netsh. StartWifi first checks visible networks for a clash
 * with AccessPointName and offers a renamed one, then starts the network and a watchdog that
 * restarts it if it drops. GetStatus summarises presence, last image time and netsh hosted-network
 * output for display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using LorroMex.Logging;
using Mvvm.Core.Notification;
using Secretariat.Core;
using Secretariat.Core.Zenbevia;

namespace Secretariat.Zenbevia
{
    /// <summary>
    /// Single mode is required because JuniperSideTools hosts this existing object; every call and
    /// all its state go through this one instance.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ZenbeviaCommunication : IZenbeviaCommunication, IJuniperSideService
    {
        public ZenbeviaCommunication(ILogger logger)
        {
            this.Logger = logger;
            this.AccessPointName = "CylefenAP";
        }

        public ILogger Logger { get; }
        public bool IsStarted
        {
            get { return _isStarted; }
            private set
            {
                if (_isStarted != value)
                {
                    _isStarted = value;
                    RaiseIsStartedChanged();
                }
            }
        }
        public bool IsWifiStarted
        {
            get { return _isWifiStarted; }
            private set
            {
                if (value != _isWifiStarted)
                {
                    _isWifiStarted = value;
                    RaiseWifiStartedChanged();
                }
            }
        }

        public void StartWifi()
        {
            StartWifi(false);
        }

        /// <summary>
        /// Returns whether the network is up. A soft start gives up at the first netsh failure and
        /// shows no warning; a normal start tries the elevated paths and warns the user on failure.
        /// </summary>
        public bool StartWifi(bool softStart)
        {
            HandledEventArgs? args = null;
            // The lambda captures the prompt's event args if ValidateAccessPointName leads to
            // ShowCustomNameForm. Since all handlers share that object, args.Handled then shows
            // whether another subscriber took over naming, in which case the start is skipped.
            ShowCustomNamePrompt += (sender, e) => args = e;

            ValidateAccessPointName();
            if (args?.Handled ?? false)
            {
                Logger.Info("Skipping starting WiFi because custom name is being handled");
                return false;
            }

            bool success;
            try
            {
                success = StartHostedNetwork(softStart);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                success = false;
            }

            IsWifiStarted = success;

            if (!success)
            {
                var msg = "Ensure WiFi is powered on.";
                if (_requiresAdmin)
                    msg = "Run the application as administrator";

                Logger.Warn("Failed to start WiFi. " + msg);
                if (!softStart)
                    UserNotification.SendWarning("Failed to configure the hosted wifi network.\n\n" + msg, "Failed to start Wifi");
                return false;
            }

            // The watchdog is created once and survives later starts; its first check comes after
            // 5 s, then every 10 s.
            if (_watchDog == null)
            {
                Logger.Info("Starting WiFi hosted network watchdog");
                _watchDog = new Timer(OnWatchdogTick, null, 5000, 10000);
            }
            return true;
        }

        /// <summary>
        /// Strips embedded quotes and wraps the value so spaces stay in one netsh argument; null
        /// gives an empty quoted string, and My"AP becomes "MyAP".
        /// </summary>
        private static string QuoteNetShValue(string? value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }

        /// <summary>
        /// Configures, then starts, the hosted network and reports success by matching English
        /// netsh output. Once netsh has asked for administrator privilege, later calls omit
        /// mode=allow and rerun the configuration elevated through shell execute if a plain rerun
        /// fails. They then decide the final result from wlan show hostednetwork, because
        /// shell-executed runs return no output to match.
        /// </summary>
        private bool StartHostedNetwork(bool softStart)
        {
            Logger.Info("Starting hosted wifi network");
            var command = string.Format("WLAN set hostednetwork mode=allow ssid={0} key=12345678", QuoteNetShValue(AccessPointName));
            if (_requiresAdmin)
            {
                Logger.Info("Admin was required previously");
                command = string.Format("WLAN set hostednetwork ssid={0} key=12345678", QuoteNetShValue(AccessPointName));
            }
            var success = false;
            var result = JuniperSideTools.RunNetShCommand(command);
            if (!result.Contains("success"))
            {
                Logger.Warn("Failed to configure hosted network: " + result);
                if (softStart)
                {
                    Logger.Debug("Soft start Wifi failed");
                    return false;
                }
            }
            else
            {
                Logger.Debug(result);
                success = true;
            }


            // Sticky for the object's lifetime: one admin-privilege message keeps every later
            // start on the elevated path.
            _requiresAdmin = _requiresAdmin || result.Contains("with administrator privilege");

            if (_requiresAdmin)
            {
                if (softStart)
                    return false;
                var showResult = JuniperSideTools.RunNetShCommand("wlan show hostednetwork", false, false) ?? string.Empty;
                if (showResult.Contains("Allowed"))
                {
                    command = string.Format("WLAN set hostednetwork ssid={0} key=12345678", QuoteNetShValue(AccessPointName));
                    result = JuniperSideTools.RunNetShCommand(command, false, false);
                    if (!result.Contains("success"))
                    {
                        Logger.Warn("Failed to updated hosted network: " + result);
                        success = false;
                    }
                    else
                        success = true;
                }

                if (!success)
                {
                    result = JuniperSideTools.RunNetShCommand(command, true, true);
                    Logger.Info("Configure WiFi admin result: " + Environment.NewLine + result);
                }
            }

            // When neither phrase appears, success keeps the value from the configuration step.
            result = JuniperSideTools.RunNetShCommand("WLAN start hostednetwork", _requiresAdmin, _requiresAdmin)?.Trim() ?? string.Empty;
            if (result.Contains("network started"))
            {
                Logger.Debug(result);
                success = true;
            }
            else if (result.Contains("network couldn't be started"))
            {
                Logger.Warn("Failed to start hosted network: " + result);
                success = false;
            }

            if (_requiresAdmin)
            {
                result = JuniperSideTools.RunNetShCommand("wlan show hostednetwork", false, false) ?? string.Empty;
                if (result.Contains(": Not started") || !result.Contains("Allowed"))
                    success = false;
                else
                    success = true;
            }

            return success;
        }

        /// <summary>
        /// Restarts only when the network was believed up, so a failed start isn't retried here.
        /// The restart is a full, non-soft StartWifi on the timer thread, including the
        /// duplicate-name check and its notice.
        /// </summary>
        private void OnWatchdogTick(object state)
        {
            var output = JuniperSideTools.RunNetShCommand("wlan show hostednetwork");
            if (output.Contains(": Not started") && IsWifiStarted)
            {
                IsWifiStarted = false;
                Logger.Info("Restarting wifi hosted network");
                StartWifi();
            }
        }

        /// <summary>
        /// Stops the network and the watchdog, so no restart follows; the netsh output is ignored.
        /// </summary>
        public void StopWifi()
        {
            Logger.Info("Stopping hosted wifi network");
            JuniperSideTools.RunNetShCommand("WLAN stop hostednetwork");
            IsWifiStarted = false;

            if (_watchDog != null)
            {
                _watchDog.Dispose();
                _watchDog = null;
            }
        }

        /// <summary>
        /// Creates a fresh JuniperSideTools each call and hosts this object through it; IsStarted
        /// is set only after the host opens, since an exception from opening propagates first.
        /// </summary>
        public void Start()
        {
            Logger.Info("Starting zenbevia communication service");
            _tools = new JuniperSideTools(Logger);
            _tools.IsUltrasoundPresentChanged += OnIsUltrasoundPresentChanged;
            _tools.StartJuniperWebService(this);
            IsStarted = true;
        }

        private JuniperSideTools? _tools;
        private Timer? _watchDog;
        private bool _requiresAdmin;
        public event EventHandler<HandledEventArgs>? ShowCustomNamePrompt;

        /// <summary>
        /// The handler is detached before StopJuniperWebService resets presence to false, so that
        /// reset is not relayed; failures are logged and shown rather than thrown.
        /// </summary>
        public void Stop()
        {
            Logger.Info("Stopping zenbevia communication service");
            IsStarted = false;
            try
            {
                if (_tools != null)
                {
                    _tools.IsUltrasoundPresentChanged -= OnIsUltrasoundPresentChanged;
                    _tools.StopJuniperWebService();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                UserNotification.SendError(ex.Message, "Failed to stop web service");
            }
        }

        public event EventHandler<ImageReceivedEventArgs>? ImageReceived;

        public bool? IsUltrasoundPresent => _tools?.IsUltrasoundPresent;
        public string? AccessPointName
        {
            get => _accessPointName;
            set
            {
                if (value != _accessPointName)
                {
                    _accessPointName = value;
                    RaiseAccessPointNameChanged();
                }
            }
        }

        public event EventHandler? IsUltrasoundPresentChanged;

        public string? DefaultImageDirectoryPath { get; set; }
        public DateTime? LastImageReceived { get; private set; }


        /// <summary>
        /// MaxValue when no image has arrived, so threshold checks on the elapsed time read as long
        /// ago.
        /// </summary>
        public TimeSpan ElapsedFromReceivedImage
        {
            get
            {
                if (LastImageReceived == null)
                    return TimeSpan.MaxValue;
                return DateTime.Now - LastImageReceived.Value;
            }
        }
        /// <summary>
        /// Called by WCF for each incoming image. If no handler sets Handled, the user is warned
        /// and may choose to write the bytes to received.png and open it. The file goes in
        /// DefaultImageDirectoryPath, or the working directory when that is unset. Errors are
        /// reported to the user and not returned to the caller.
        /// </summary>
        public void SendImage(byte[] image, string imageSettings, string imageMeasurements)
        {
            Logger.Info($"Received image {image.Length} bytes \n{imageSettings}\n\n{imageMeasurements}\n");
            LastImageReceived = DateTime.Now;
            // An image proves a peer is sending, so when presence isn't confirmed, listeners are
            // prompted to re-read it, though the stored flag itself is unchanged.
            if (IsUltrasoundPresent != true)
                OnIsUltrasoundPresentChanged(this, EventArgs.Empty);

            try
            {
                SystemSounds.Exclamation.Play();
                var args = new ImageReceivedEventArgs(image, imageSettings, imageMeasurements, DateTime.Now);
                ImageReceived?.Invoke(this, args);
                if (args.Handled == false)
                {
                    Logger.Warn("Nothing handled the image received event");
                    var filepath = !string.IsNullOrEmpty(DefaultImageDirectoryPath) 
                        ? Path.Combine(DefaultImageDirectoryPath, "received.png") 
                        : "received.png";
                    UserNotification.SendWarning("The exam screen must be visible to receive ultrasound images.", "Unhandled Image", UserNotificationAction.ForAction(() =>
                    {
                        File.WriteAllBytes(filepath, image);
                        Process.Start(filepath);
                    }, "View Image"), UserNotificationAction.NoOp("Ok"));
                }
                else
                {
                    ToastNotification.SendSuccess("Image Received", "Image Received");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message,ex);
                UserNotification.SendError(ex.Message, "Error receiving image");
            }
        }

        public string Ping()
        {
            Logger.Debug("Zenbevia ping received");
            return "Pong";
        }


        /// <summary>
        /// Offers a rename when the name is among visible networks. Example with name AP: if AP and
        /// AP2 are visible, the exact-word match adds -1 and AP2 adds 2, giving {-1, 2}. The search
        /// goes -1, then 0 jumps to 2, and 3 is free, so the notice offers AP3. If only AP2 is
        /// visible, -1 is free and no notice appears.
        /// </summary>
        private void ValidateAccessPointName()
        {
            Logger.Debug("Determining Visible WIFI networks");
            var cmdResults = JuniperSideTools.RunNetShCommand("wlan show networks");

            // A plain substring test; names like MyAP pass it, but the word-boundary patterns
            // below then find no exact match.
            if (!cmdResults.Contains(AccessPointName))
                return;

            Logger.WarnFormatted("Found possible duplicate WIFI hotspot {0}.", AccessPointName);

            var escapedName = Regex.Escape(AccessPointName);
            var matches = Regex.Matches(cmdResults, $@"\b{escapedName}\d*");

            _accessPointNameIndex = 0;

            var numbers = new List<int>();
            var additionalMatches = Regex.Matches(cmdResults, $@"\b{escapedName}\b"); // it might be exactly the name without numbers i.e. CylefenAp
            if (additionalMatches.Count > 0)
            {
                numbers.Add(-1);
            }

            // Takes the trailing digits of each match; the bare name yields an empty string, which
            // TryParse rejects.
            var pattern = new Regex(@"\d*\.?\d+$", RegexOptions.Compiled);
            foreach (Match match in matches)
            {
                if (int.TryParse(pattern.Match(match.Value).Value, out var value))
                {
                    numbers.Add(value);
                }
            }

            var nextNumber = -1; // start by trying the name without a number i.e. CylefenAp
            bool done = false;
            while (!done)
            {
                if (!numbers.Contains(nextNumber))
                {
                    done = true;
                }
                else
                {
                    nextNumber++;
                    // if we are using ap names w/ digits, let's default to 2 
                    if (nextNumber == 0)
                        nextNumber += 2;
                }
            }

            // Only the bare name being taken yields a number above -1, and that number is never 0
            // or 1.
            if (nextNumber > -1)
            {
                _accessPointNameIndex = nextNumber;
                var duplicateNameNotice = new BlockingUserNotification($"Found a duplicate WIFI access point named '{AccessPointName}'\r\nWould you like to change your access point name to avoid conflicts?",
                    "Duplicate Access Point Detected", NotificationSeverity.Warning);
                duplicateNameNotice.SetUserActions(UserNotificationAction.ForAction(AutoNameApName,
                        $"Change to {AccessPointName}{_accessPointNameIndex}"),
                    UserNotificationAction.ForAction(ShowCustomNameForm, "Use Custom Name"),
                    UserNotificationAction.ForAction(LeaveSameApName, "Ignore"));
                // Wait is called before returning to StartWifi, which next reads args.Handled and
                // then uses AccessPointName.
                duplicateNameNotice.Send();
                duplicateNameNotice.Wait();
            }
        }

        /// <summary>
        /// Raises the custom-name prompt; if no subscriber marks it handled, falls back to the
        /// numbered name and tells the user.
        /// </summary>
        private void ShowCustomNameForm()
        {
            var e = new HandledEventArgs();
            ShowCustomNamePrompt?.Invoke(this, e);
            if (!e.Handled)
            {
                AutoNameApName();
                UserNotification.SendWarning("Failed to customize access point name", "Custom Access Point Name");
            }
        }

        private void LeaveSameApName()
        {
            Logger.Warn("User indicated to leave/cancel the Access Point name the same.");
        }

        /// <summary>
        /// String plus int appends the digits, so AP with index 3 becomes AP3 and
        /// AccessPointNameChanged fires.
        /// </summary>
        private void AutoNameApName()
        {
            AccessPointName += _accessPointNameIndex;

            Logger.InfoFormatted("User indicated to change the access name to '{0}", AccessPointName);
        }

        private string? _accessPointName;
        public event EventHandler? AccessPointNameChanged;
        public event EventHandler? WifiStartedChanged;

        private void OnIsUltrasoundPresentChanged(object sender, EventArgs e)
        {
            IsUltrasoundPresentChanged?.Invoke(this, e);
        }

        protected virtual void RaiseWifiStartedChanged()
        {
            WifiStartedChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void RaiseAccessPointNameChanged()
        {
            AccessPointNameChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler? IsStartedChanged;
        protected virtual void RaiseIsStartedChanged()
        {
            IsStartedChanged?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// Returns early when presence is confirmed. Otherwise it builds a multi-line summary from
        /// wlan show hostednetwork and sets type from whether that output reports not started.
        /// </summary>
        public string GetStatus(out ZenbeviaStatusType type)
        {
            if (IsUltrasoundPresent == true)
            {
                type = ZenbeviaStatusType.UltrasoundDetected;
                return "Ultrasound detected on the network";
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Ultrasound not detected\n");

            if (LastImageReceived != null)
                sb.AppendLine($"Last image received\t: {LastImageReceived.Value:HH:mm:ss.fff}");

            var result = JuniperSideTools.RunNetShCommand("wlan show hostednetwork").Trim();
            var ssidIndex = result.IndexOf("SSID", StringComparison.Ordinal);
            // Cuts from SSID to the end of its line, at least 10 characters, then keeps the text
            // from the colon on; a line SSID name : "AP" ends up as SSID name, a tab, then : "AP".
            if (ssidIndex > 0)
            {
                var substr = result.Substring(ssidIndex,
                    Math.Max(result.IndexOf("\n", ssidIndex, StringComparison.Ordinal) - ssidIndex, 10));
                ssidIndex = substr.IndexOf(": ", StringComparison.Ordinal);
                substr = substr.Substring(ssidIndex, substr.Length - ssidIndex).Trim();
                sb.AppendLine("SSID name\t" + substr);
            }
            if (result.Contains(": Not started"))
            {
                sb.AppendLine("Wifi\t\t: Not Started");
                type = ZenbeviaStatusType.WiFiStopped;
            }
            else
            {
                type = ZenbeviaStatusType.WiFiStarted;
                // Appends the status section to the end of the output, dropping its last
                // character.
                ssidIndex = result.IndexOf("Hosted network st", StringComparison.Ordinal);
                if (ssidIndex > 0)
                    sb.AppendLine(result.Substring(ssidIndex, result.Length - ssidIndex - 1));

            }
            return sb.ToString();
        }

        private bool _isStarted;
        private bool _isWifiStarted;
        /// <summary>
        /// Starts at 2, but ValidateAccessPointName resets it before any rename action can read it.
        /// </summary>
        private int _accessPointNameIndex = 2;
    }
}
