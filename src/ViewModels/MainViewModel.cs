using BraviLin.Models;
using BraviLin.Utils;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace BraviLin.ViewModels
{
    /// <summary>
    /// The device list of the main window and the discovery that fills it.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        public enum BulkOperation
        {
            Software,
            FirmwareETX,
            FirmwarePCX,
            Lighting,
            QueryFirmwareVersion,
            RangeScan,
            OutputControl,
            Network,
            Label,
            Hostname
        }

        public ObservableCollection<Device> Devices { get; } = new ObservableCollection<Device>();

        internal OlimexDiscoverer olimexDiscoverer;
        internal XpicoDiscoverer xpicoDiscoverer;

        // Devices are found on pool threads, but the grid only takes collection changes on the
        // thread that made this view model.
        private readonly SynchronizationContext context;

        private string uploadFilename = Properties.Settings.Default.uploadFilename;
        private bool loadingVisible;
        private bool discovering;
        private string currentBulkOperationName;

        public MainViewModel()
        {
            context = SynchronizationContext.Current;

            var networkInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.OperationalStatus == OperationalStatus.Up &&
                n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork));
            olimexDiscoverer = new OlimexDiscoverer(networkInterface);
            xpicoDiscoverer = new XpicoDiscoverer(networkInterface);
            olimexDiscoverer.OnDiscover(OnDeviceDiscovered);
            xpicoDiscoverer.OnDiscover(OnDeviceDiscovered);
        }

        public string UploadFilename
        {
            get { return uploadFilename; }
            set { uploadFilename = value; NotifyPropertyChanged("UploadFilename"); }
        }

        public bool LoadingVisible
        {
            get { return loadingVisible; }
            set { loadingVisible = value; NotifyPropertyChanged("LoadingVisible"); }
        }

        public bool Discovering
        {
            get { return discovering; }
            set { discovering = value; NotifyPropertyChanged("Discovering"); }
        }

        public string CurrentBulkOperationName
        {
            get { return currentBulkOperationName; }
            set { currentBulkOperationName = value; NotifyPropertyChanged("CurrentBulkOperationName"); }
        }

        /// <summary>
        /// The devices that the grid shows. There is no filter, so these are all of them.
        /// </summary>
        public IEnumerable<Device> GetFilteredDevices()
        {
            return Devices;
        }

        /// <summary>
        /// A device found again, known by its MAC address, replaces the one listed before.
        /// </summary>
        private void OnDeviceDiscovered(Device device)
        {
            SendOrPostCallback replace = _ =>
            {
                lock (Devices)
                {
                    Devices.RemoveAll(d => d.Equals(device));
                    Devices.Add(device);
                }
            };
            if (context == null)
            {
                replace(null);
            }
            else
            {
                context.Send(replace, null);
            }
        }

        /// <summary>
        /// Broadcasts both discovery queries on the chosen interface. Each discovery blocks while it
        /// waits for replies, so each runs on the pool; one that fails is logged and the others go
        /// on.
        /// </summary>
        public async Task Discover()
        {
            Discovering = true;
            foreach (int port in new[] { OlimexDiscoverer.DISCOVERY_PORT, XpicoDiscoverer.DISCOVERY_PORT })
            {
                if (!Firewall.CheckFirewall(port))
                {
                    Log.WarnFormat("The firewall may block discovery replies on UDP port {0}", port);
                }
            }

            await Task.WhenAll(RunDiscovery("Olimex IPv4", olimexDiscoverer.IPv4Discovery),
                               RunDiscovery("Olimex IPv6", olimexDiscoverer.IPv6Discovery),
                               RunDiscovery("Xpico IPv4", xpicoDiscoverer.IPv4Discovery));
            Discovering = false;
        }

        private static async Task RunDiscovery(string name, Func<Task> discovery)
        {
            try
            {
                await Task.Run(discovery);
            }
            catch (Exception e)
            {
                Log.Warn(name + " discovery failed", e);
            }
        }

        /// <summary>
        /// Reads the firmware versions of the listed devices with the saved credentials.
        /// </summary>
        public Task QueryFirmwareInfo()
        {
            var username = Properties.Settings.Default.authUsername;
            var password = Properties.Settings.Default.authPassword;
            return Task.WhenAll(GetFilteredDevices().Select(d => d.GetFirmwareVersion(username, password)).ToList());
        }

        #region Notify On Property Change
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        protected static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
