/*
 * Models one network device and talks to it over HTTP. Identity fields and IPv4/IPv6 strings are
 * set by the constructors or callers, and IP and Url are derived from those addresses.
 * GetFirmwareVersion authorizes through Update.AuthorizeAsync on its own cookie-holding client,
 * then parses the version JSON. PollFirmwareUpdate and PollSoftwareUpdate use a client passed in
 * by the caller and read a state/progress JSON into private UpdateProgress values, which the
 * public progress strings and active flags read. Changes reach views through PropertyChanged.
 */
using BraviLin.Utils;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;


namespace BraviLin.Models
{
    /// <summary>
    /// Only FirmwareVersion, FirmwareInfo, FirmwareProgress and SoftwareProgress raise change
    /// notifications; the other setters never do.
    /// </summary>
    public class Device : INotifyPropertyChanged
    {
        private const string FIRMWARE_VERSION_ROUTE = "/firmware/version";
        private const string FIRMWARE_PROGRESS_ROUTE = "/firmware";
        private const string SOFTWARE_PROGRESS_ROUTE = "/update";

        // TPX/VSA
        public string Hostname { get; set; }

        public string Sha { get; set; }

        public string Tag { get; set; }

        public string SerialNumber { get; set; }

        public string MacAddress { get; set; }

        public bool IsOlimex { get; set; }

        /// <summary>
        /// Nothing in this class derives Uptime from UptimeSeconds; callers must set both.
        /// </summary>
        public long UptimeSeconds { get; set; }

        public string Uptime { get; set; }

        public string DeviceType { get; set; }

        public bool Selected { get; set; }


        // Firmware
        public string FirmwareVersion { get; set; } = "-";

        /// <summary>
        /// Built from the whole version JSON in GetFirmwareVersion.
        /// </summary>
        public FirmwareInfo FirmwareInfo { get; set; }

        /// <summary>
        /// A value type, so a poll changes it by assigning a new instance. Its default has State
        /// Idle, because Idle is enum value 0, and Progress 0, so before any poll the progress
        /// strings read "-".
        /// </summary>
        private struct UpdateProgress
        {
            public UpdateState State;
            public int Progress;

            /// <summary>
            /// Only InProgress counts; Complete, Failed and Canceled all report not active.
            /// </summary>
            public bool IsActive()
            {
                return State == UpdateState.InProgress;
            }

            public override string ToString()
            {
                // Progress is shown only while in progress: 42 gives "42%". Every other state
                // ignores Progress.
                switch (this.State)
                {
                    case UpdateState.InProgress:
                        return this.Progress + "%";
                    case UpdateState.Idle:
                        return "-";
                    case UpdateState.Failed:
                        return "Failed";
                    case UpdateState.Complete:
                        return "Finished";
                    case UpdateState.Canceled:
                        return "Canceled";
                    default:
                        return "";
                }
            }

            /// <summary>
            /// Matching is exact and case-sensitive. Any other string, such as "idle" or null,
            /// becomes Idle, while progress is still stored as given.
            /// </summary>
            public UpdateProgress(string state, int progress)
            {
                Progress = progress;
                switch (state)
                {
                    case "IDLE":
                        State = UpdateState.Idle;
                        break;
                    case "IN_PROGRESS":
                        State = UpdateState.InProgress;
                        break;
                    case "COMPLETE":
                        State = UpdateState.Complete;
                        break;
                    case "FAILED":
                        State = UpdateState.Failed;
                        break;
                    case "CANCELED":
                        State = UpdateState.Canceled;
                        break;
                    default:
                        State = UpdateState.Idle;
                        break;
                }
            }
        }

        /// <summary>
        /// Private auto-properties holding the last parsed poll result. They are written only by
        /// the two poll methods.
        /// </summary>
        private UpdateProgress _firmwareProgress { get; set; }

        private UpdateProgress _softwareProgress { get; set; }

        /// <summary>
        /// Computed on each read from the last poll. No notification is raised under this name.
        /// </summary>
        public bool IsFirmwareUpdateActive
        {
            get
            {
                return _firmwareProgress.IsActive();
            }
        }
        public bool IsSoftwareUpdateActive
        {
            get
            {
                return _softwareProgress.IsActive();
            }
        }

        public string FirmwareProgress
        {
            get
            {
                return _firmwareProgress.ToString();
            }
        }
        public string SoftwareProgress
        {
            get
            {
                return _softwareProgress.ToString();
            }
        }

        // Network
        public string IPv4 { get; set; }

        public string IPv6 { get; set; }
        public string IP
        {
            get
            {
                if (IPv6 != null && IPv4 != null)
                {
                    return IPv6 + "&#x0a;" + IPv4;
                }
                else if (IPv6 != null)
                {
                    return IPv6;
                }
                else
                {
                    return IPv4;
                }
            }
        }
        public string Url
        {
            get
            {
                if (IPv6 != null)
                {
                    return "http://[" + IPv6 + "]";
                }
                else
                {
                    return "http://" + IPv4;
                }
            }
        }

        /// <summary>
        /// True only for these two exact DeviceType strings; null or any other value gives false.
        /// </summary>
        public bool IsLighting
        {
            get
            {
                return DeviceType switch
                {
                    "ETX8-SSA-277" => true,
                    "ETX8-DW-CEA" => true,
                    _ => false,
                };
            }
        }
        public Device()
        {
        }

        /// <summary>
        /// Both addresses are stored as their ToString forms. Unlike the single-address
        /// constructor, this keeps any '%' zone suffix.
        /// </summary>
        public Device(IPAddress ipv4, IPAddress ipv6)
        {
            this.IPv4 = ipv4.ToString();
            this.IPv6 = ipv6.ToString();
        }

        public Device(IPAddress IP)
        {
            if (IP.AddressFamily.Equals(AddressFamily.InterNetwork))
            {
                this.IPv4 = IP.ToString();
            }
            else if (IP.IsIPv4MappedToIPv6)
            {
                this.IPv4 = IP.MapToIPv4().ToString();
            }

            if (IP.AddressFamily.Equals(AddressFamily.InterNetworkV6))
            {
                // Drops the zone index, so "fe80::1%12" becomes "fe80::1".
                if (IP.ToString().Contains('%'))
                {
                    this.IPv6 = IP.ToString().Substring(0, IP.ToString().IndexOf('%'));
                }
                else
                {
                    this.IPv6 = IP.ToString();
                }
            }
        }

        // All devices have a MAC address
        // VSA/TPX also have a motherboard serial number
        public bool Equals(Device other)
        {
            // Compares MAC addresses only, so two devices whose MacAddress is null are equal. This
            // overload does not override object.Equals, so collections that use default equality
            // do not call it.
            return (this.MacAddress == other.MacAddress);
        }

        public async Task GetFirmwareVersion(string username, string password)
        {
            // Cookies are necessary for Olimex authentication
            CookieContainer cookies = new CookieContainer();
            HttpClientHandler handler = new HttpClientHandler();
            handler.CookieContainer = cookies;
            using HttpClient client = new HttpClient(handler);

            Log.InfoFormat("GetFirmwareVersion to {0}", IP);

            var versionUrl = Url + FIRMWARE_VERSION_ROUTE;

            // On failed authorization it returns without changing fields or raising notifications.
            // The version request must go through this same client so the cookie container carries
            // over.
            if (!await Update.AuthorizeAsync(this, username, password, client))
            {
                return;
            }

            // Added after authorization, so only the version request sends this Accept header.
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await client.GetAsync(versionUrl);
            string stringResponse = await response.Content.ReadAsStringAsync();
            // Parsing sits outside the try, so a body that is not JSON leaves the method with an
            // exception and raises no notifications.
            JObject jsonResponse = JObject.Parse(stringResponse);
            try
            {
                // A missing key yields null and throws, which the catch logs, keeping the old
                // values. If this line succeeds but FirmwareInfo's constructor throws, the version
                // is new while FirmwareInfo stays old.
                FirmwareVersion = jsonResponse["mgtVersion"]["fwVersion"].ToString();
                FirmwareInfo = new FirmwareInfo(jsonResponse);
            }
            catch (Exception e)
            {
                Log.WarnFormat("GetFirmwareVersion error from: {0}, {1}", IP, e);
            }

            // These are raised even when parsing failed, so the view re-reads the previous values.
            NotifyPropertyChanged("FirmwareVersion");
            NotifyPropertyChanged("FirmwareInfo");
        }

        /// <summary>
        /// Returns true only when the status is a success and both fields parse. On false, the
        /// previous progress is kept and nothing is notified. The caller's client is used as given,
        /// with no headers added.
        /// </summary>
        public async Task<bool> PollFirmwareUpdate(HttpClient client)
        {
            var url = Url + FIRMWARE_PROGRESS_ROUTE;
            string state, data;
            int progress;
            try
            {
                var response = await client.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    Log.DebugFormat("PollFirmwareUpdate {0} response {1}", IP, response.StatusCode);
                    return false;
                }
                data = await response.Content.ReadAsStringAsync();

                JObject obj = JObject.Parse(data);
                state = obj["state"].ToString();
                // The JSON value must convert to int; 42 or "42" both give 42, while a missing key
                // throws into the catch.
                progress = obj["progress"].ToObject<int>();

                _firmwareProgress = new UpdateProgress(state, progress);
                NotifyPropertyChanged("FirmwareProgress");
            }
            catch (Exception e)
            {
                Log.DebugFormat("PollFirmwareUpdate err from {0}: {1}", IP, e.Message);
                return false;
            }

            return true;
        }

        public async Task<bool> PollSoftwareUpdate(HttpClient client)
        {
            var url = Url + SOFTWARE_PROGRESS_ROUTE;
            string state, data;
            int progress;
            try
            {
                var response = await client.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    Log.DebugFormat("PollSoftwareUpdate {0} response {1}", IP, response.StatusCode);
                    return false;
                }
                data = await response.Content.ReadAsStringAsync();

                JObject obj = JObject.Parse(data);
                state = obj["state"].ToString();
                // A state containing IDLE after InProgress is taken as a finished update. It is
                // stored as Complete with 100, so SoftwareProgress reads "Finished", and progress
                // is not read. If the first poll already sees IDLE, the else branch stores Idle
                // instead.
                if (_softwareProgress.State == UpdateState.InProgress && state.Contains("IDLE"))
                {
                    _softwareProgress = new UpdateProgress("COMPLETE", 100);
                    NotifyPropertyChanged("SoftwareProgress");
                    return true;
                }
                else
                {
                    progress = obj["progress"].ToObject<int>();
                    _softwareProgress = new UpdateProgress(state, progress);
                    NotifyPropertyChanged("SoftwareProgress");
                }
            }
            catch (Exception e)
            {
                Log.DebugFormat("PollSoftwareUpdate err from {0}: {1}", IP, e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Idle must stay first, since it is value 0 and so the state of a default UpdateProgress.
        /// </summary>
        private enum UpdateState
        {
            Idle,
            InProgress,
            Complete,
            Failed,
            Canceled
        }
        #region Notify On Property Change
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when no handler is attached. A null name follows the INotifyPropertyChanged
        /// convention that all properties may have changed.
        /// </summary>
        protected void NotifyPropertyChanged(string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        #region Commands
        /// <summary>
        /// Each read builds a new command. The bound parameter is the URL string handed to
        /// Process.Start.
        /// </summary>
        public RelayCommand<string> OpenUrlCmd
        {
            get { return new RelayCommand<string>(OnOpenUrl); }
        }
        private void OnOpenUrl(string url)
        {
            Process.Start(url);
        }
        #endregion
        /// <summary>
        /// Static, so every Device shares one logger named after this type.
        /// </summary>
        protected static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
