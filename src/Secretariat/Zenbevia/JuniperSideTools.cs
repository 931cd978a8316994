/*
 * Hosts the IJuniperSideService contract over HTTP on a fixed port and path, advertises it through
 * WS-Discovery, and polls by UDP discovery for an IZenbeviaSideService peer to keep a tri-state
 * presence flag. StartJuniperWebService opens the host and starts a watchdog timer. Each tick
 * calls DiscoverZenbeviaWebServiceUrl and sets IsUltrasoundPresent, which raises
 * IsUltrasoundPresentChanged only on a real change. StopJuniperWebService releases the timer,
 * discovery client and host and resets presence to false. Static helpers build URLs from local
 * IPv4 addresses and run netsh for the URL reservation and firewall rules the listener needs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Discovery;
using System.Threading;
using LorroMex.Logging;

namespace Secretariat.Zenbevia
{
    public class JuniperSideTools
    {
        public JuniperSideTools(ILogger logger)
        {
            this.Logger = logger;
        }

        private static string GetNameURL()
        {
            return "Juniper";
        }

        public static string JuniperWebServiceUrl()
        {
            string[] ips = GetIps();
            if (ips.Length == 0 || ips.Length > 1)
                return GetJuniperWebServiceUrl(Dns.GetHostName());
            else
                return GetJuniperWebServiceUrl(ips.First());
        }

        /// <summary>
        /// The trailing slash keeps the base address matching the reservation prefix registered by
        /// ModifyHttpSettings.
        /// </summary>
        private static string GetJuniperWebServiceUrl(string ip)
        {
            var nameUrl = GetNameURL();
            return string.Format("http://{0}:{1}/{2}/", ip, GetPort(), nameUrl);
        }
        public static string[] JuniperWebServiceUrls()
        {
            List<string> urls = new List<string>();
            string[] ips = GetIps();
            foreach (var item in ips)
                urls.Add(GetJuniperWebServiceUrl(item));

            return urls.ToArray();
        }

        private static int GetPort()
        {
            return 8090;
        }

        public static string ModifyHttpSettings(string assemblyName)
        {
            var str = "Calling AllowFireWall\r\n" + AllowFirewall(assemblyName);

            string username = new System.Security.Principal.SecurityIdentifier(
                "S-1-1-0").Translate(typeof(System.Security.Principal.NTAccount)).ToString();

            string parameter = string.Format(
                @"http add urlacl url=http://+:{0}/{1}/ user=\" + username,
                GetPort(), GetNameURL());
            str = str + RunNetShCommand(parameter, true, false);

            return str;
        }

        /// <summary>
        /// Reverses ModifyHttpSettings with the same rule names and prefix, so the two must be
        /// changed together.
        /// </summary>
        public static string RemoveHttpSettings(string assemblyName)
        {
            var str = "Calling RemoveHttpSettings\r\n" + RemoveFirewall(assemblyName);
            string username = new System.Security.Principal.SecurityIdentifier(
                "S-1-1-0").Translate(typeof(System.Security.Principal.NTAccount)).ToString();

            string parameter = string.Format(
                @"http delete urlacl url=http://+:{0}/{1}/",
                GetPort(), GetNameURL());
            str = str + RunNetShCommand(parameter, true, false);
            return str;
        }

        /// <summary>
        /// Adds one inbound allow rule for a fixed program path and one for TCP on the service
        /// port.
        /// </summary>
        public static string AllowFirewall(string assemblyName)
        {
            string firewallFilter = @"C:\program files (x86)\junipersystems\cylefen\cylefen.exe";
            string command = string.Format("advfirewall firewall add rule name=Cylefen dir=in action=allow program=\"{0}\" enable=yes", firewallFilter);
            var result = RunNetShCommand(command, true, false);
            result += RunNetShCommand($"advfirewall firewall add rule name=\"Open Port {GetPort()}\" dir=in action=allow protocol=TCP localport={GetPort()}");

            return result;
        }

        public static string RemoveFirewall(string assemblyName)
        {
            string firewallFilter = @"C:\program files (x86)\junipersystems\cylefen\cylefen.exe";
            string command = string.Format("advfirewall firewall delete rule name=Cylefen program=\"{0}\" ", firewallFilter);
            var result = RunNetShCommand(command);
            result += RunNetShCommand($"advfirewall firewall delete rule name=\"Open Port {GetPort()}\" protocol=TCP localport={GetPort()}");
            return result;
        }

        /// <summary>
        /// Runs netsh hidden and waits for it to exit. Without shell execute, stdout is redirected
        /// and returned instead of the header line. With shell execute no output can be read, so
        /// only the header comes back and callers must query state with another command. A null
        /// process also yields the header.
        /// </summary>
        public static string RunNetShCommand(string parameter, bool asAdmin = true, bool shellExecute = false)
        {
            string result = string.Format("RunNetShCommand called with parameter: {0}\r\n", parameter);

            ProcessStartInfo startInfo = new ProcessStartInfo("netsh", parameter);

            if (asAdmin)
                startInfo.Verb = "runas";

            startInfo.UseShellExecute = shellExecute;
            startInfo.RedirectStandardOutput = !shellExecute;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            Process process = Process.Start(startInfo);

            process?.WaitForExit();
            if (!shellExecute)
                result = process?.StandardOutput.ReadToEnd() ?? result;
            return result;
        }

        /// <summary>
        /// Starts the <see cref="IJuniperSideService"/> web service in a background thread
        /// </summary>
        /// <param name="serviceInstance"></param>
        /// <returns>0 if successful</returns>
        public int StartJuniperWebService(IJuniperSideService serviceInstance)
        {
            // Any previous host is torn down first, since a second listener on the same prefix
            // could not open.
            if (_host != null)
                StopJuniperWebService();

            Uri baseAddress = new Uri(JuniperWebServiceUrl());
            // Hosting an instance rather than a type makes WCF serve that one object, which
            // requires the class to use InstanceContextMode.Single.
            _host = new ServiceHost(serviceInstance, baseAddress);

            _host.Faulted += OnHostFault;
            _host.UnknownMessageReceived += OnUnknownMessageReceived;

            // The discovery behavior plus the UDP discovery endpoint let clients find this
            // contract by type, as ZenbeviaSideTools.DiscoverEndpoint does; the announcement
            // endpoint broadcasts when the host opens or closes.
            _host.Description.Behaviors.Add(new ServiceDiscoveryBehavior()
            {
                AnnouncementEndpoints =
                {
                    new UdpAnnouncementEndpoint()
                }
            });
            _host.AddServiceEndpoint(new UdpDiscoveryEndpoint());

            // Images travel as one byte-array message, so the receive limit is raised to the
            // largest value.
            var binding = new BasicHttpBinding()
            {
                MaxReceivedMessageSize = int.MaxValue
            };

            _host.AddServiceEndpoint(typeof(IJuniperSideService), binding, baseAddress);

            // Explicitly allow metadata behaviors, and show help pages for our web service
            ServiceMetadataBehavior metadataBehavior = new ServiceMetadataBehavior();
            metadataBehavior.HttpGetEnabled = true;
            metadataBehavior.MetadataExporter.PolicyVersion = PolicyVersion.Policy15;
            _host.Description.Behaviors.Add(metadataBehavior);

            //Start the Service
            _host.Open();

            Logger.Info("The host is listening at:");
            foreach (var endpoint in _host.Description.Endpoints)
            {
                Logger.InfoFormatted("{0}\n\t{1}", endpoint.Address, endpoint.Binding);
            }
            Logger.InfoFormatted("The service is ready at {0}", baseAddress);

            // Polling starts only once Open succeeds, first after 100 ms and then every 6.5 s; an
            // exception from Open propagates and no timer is made.
            _watchdog = new Timer(OnWatchdogTick, null, 100, 6500);
            return 0;
        }

        /// <summary>
        /// Stops the <see cref="IJuniperSideService"/> web service
        /// </summary>
        public void StopJuniperWebService()
        {
            try
            {

                _watchdog?.Dispose();
                _watchdog = null;

                _discoveryClient?.Close();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
            }

            _discoveryClient = null;

            if (_host != null)
            {
                _host.Faulted -= OnHostFault;
                _host.UnknownMessageReceived -= OnUnknownMessageReceived;
                // Handlers are detached first so teardown raises nothing here; a faulted host is
                // aborted because Close would throw on it.
                if (_host.State == CommunicationState.Faulted)
                    _host.Abort();
                else
                    _host.Close();
            }

            _host = null;
            IsUltrasoundPresent = false;
        }

        private DiscoveryClient? _discoveryClient;
        /// <summary>
        /// True while Find blocks; OnWatchdogTick reads it to skip a tick that overlaps a running
        /// search, as timer callbacks may run concurrently.
        /// </summary>
        public bool Discovering { get; private set; }

        /// <summary>
        /// Waits up to 5 s for one IZenbeviaSideService endpoint and returns its absolute URI, or
        /// null. The discovery client is made lazily and reused until StopJuniperWebService closes
        /// it.
        /// </summary>
        public string? DiscoverZenbeviaWebServiceUrl()
        {
            _discoveryClient ??= new DiscoveryClient(new UdpDiscoveryEndpoint());
            var criteria = new FindCriteria(typeof(IZenbeviaSideService))
            {
                MaxResults = 1,
                Duration = new TimeSpan(0, 0, 0, 5)
            };
            try
            {
                Discovering = true;
                var response = _discoveryClient.Find(criteria);
                if (response.Endpoints.Count > 0)
                    return response.Endpoints[0].Address.Uri.AbsoluteUri;
                return null;
            }
            finally
            {
                Discovering = false;
            }
        }

        /// <summary>
        /// Returns IPv4 addresses only. If name resolution throws, a UDP socket is connected, which
        /// sends nothing but makes the OS choose the outbound local address; that address is
        /// returned as a single element, which is null when no IP endpoint results.
        /// </summary>
        private static string[] GetIps()
        {
            try
            {
                return Dns.GetHostEntry(Dns.GetHostName()).AddressList
                    .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                    .Select(ip => ip.ToString()).ToArray();
            }
            catch (Exception)
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
                {
                    socket.Connect("8.8.8.8", 65530);

                    IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;

                    return new string[] { endPoint?.Address.ToString() };
                }
            }
        }

        public event EventHandler? IsUltrasoundPresentChanged;
        public ILogger Logger { get; }
        /// <summary>
        /// Null until the first tick decides; equal assignments raise nothing.
        /// </summary>
        public bool? IsUltrasoundPresent
        {
            get => _isUltrasoundPresent;
            set
            {
                if (_isUltrasoundPresent != value)
                {
                    _isUltrasoundPresent = value;
                    RaiseIsUltrasoundPresentChanged();
                }
            }
        }

        private bool? _isUltrasoundPresent;
        private Timer? _watchdog;

        /// <summary>
        /// Log lines fire only on transitions, including from the initial null, so steady polling
        /// stays quiet.
        /// </summary>
        private void OnWatchdogTick(object state)
        {

            if (Discovering)
            {
                Logger.Debug("Discovery is already in progress");
                return;
            }
            try
            {
                var url = DiscoverZenbeviaWebServiceUrl();

                if (string.IsNullOrEmpty(url))
                {
                    if ((IsUltrasoundPresent == null) || IsUltrasoundPresent == true)
                        Logger.Info("Zenbevia ultra sound is not detected on the network");
                    IsUltrasoundPresent = false;
                    // Not-found restores the normal 100 ms / 6.5 s schedule, undoing any back-off
                    // set after an error.
                    _watchdog?.Change(100, 6500);
                    return;
                }
                if ((IsUltrasoundPresent == null) || IsUltrasoundPresent == false)
                    Logger.Info("Detected zenbevia ultrasound at " + url);
                IsUltrasoundPresent = true;
            }
            catch (Exception ex)
            {
                // Errors count as absent and back off to 5 s, then every 10 s; a later successful
                // find keeps that slower period, as only the not-found path resets it.
                Logger.Error(ex.Message, ex);
                IsUltrasoundPresent = false;
                _watchdog?.Change(5000, 10000);
            }
        }

        private void OnHostFault(object sender, EventArgs e)
        {
            Logger.Warn("Host faulted");
        }
        private void OnUnknownMessageReceived(object sender, UnknownMessageReceivedEventArgs e)
        {
        }

        protected virtual void RaiseIsUltrasoundPresentChanged()
        {
            Logger.Info("Ultrasound present: " + IsUltrasoundPresent);
            IsUltrasoundPresentChanged?.Invoke(this, EventArgs.Empty);
        }

        private ServiceHost? _host;
    }
}
