using System;
using System.Data;
using System.Linq;
using System.Globalization;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BraviLin.Models;
using log4net;

namespace BraviLin.Utils {
    /// <summary>
    /// This is a cancelable UDP broadcast that listens on all network interfaces on a port for devices to respond
    /// with their information.
    /// </summary>
    internal class XpicoDiscoverer : Discoverer {
        #region Constants
        /// <summary>
        /// The path to request on the device to get relevant information.
        /// </summary>
        private const string INFO_ROUTE = "/getdata.json";

        /// <summary>
        /// The message data to send out in the discovery packet.
        /// </summary>
        private static readonly byte[] DISCOVERY_PACKET = new byte[] { 0x00, 0x00, 0x00, 0xf6 };

        /// <summary>
        /// The port to broadcast the discovery packet.
        /// </summary>
        public const int DISCOVERY_PORT = 30718;
        #endregion

        #region Constructor
        /// <summary>
        /// Uses the 4-byte query packet on port 30718 and reads the device's JSON from INFO_ROUTE.
        /// </summary>
        public XpicoDiscoverer(NetworkInterface currentInterface) : base(DISCOVERY_PACKET, DISCOVERY_PORT, INFO_ROUTE) {
            networkInterface = currentInterface;
        }
        #endregion

        #region Inherited Methods

        protected override bool ValidatePacket(UDPResponse response) {
            // Every reply on the port is accepted; malformed devices are only rejected later while
            // parsing.
            return true;
        }

        protected override Device ParseResponse(string response) {
            Device device = new Device();
            JObject data = JObject.Parse(response);

            if(data["devtype"] == null) {
                Log.WarnFormat("ParseResponse missing devtype from {0}", response);
                // Signals an unrecognised reply to the caller.
                throw new NoNullAllowedException();
            }

            // Each indexer chain throws NullReferenceException if the "mgt" object or a key is
            // missing.
            device.SerialNumber = data["mgt"]["serialNo"].ToString();
            device.Tag = data["mgt"]["gatewayVer"].ToString().TrimStart('v');
            device.FirmwareVersion = data["mgt"]["fwVer"].ToString();
            device.IsOlimex = false;

            // Devtype "57" selects the MGT500 layout with its fields under "mgt". Any other value
            // is treated as MGT100 with top-level fields.
            bool is500 = data["devtype"].ToString() == "57";

            if(is500) {
                device.DeviceType = "MGT500";
                device.Hostname = data["mgt"]["name"].ToString();
                device.MacAddress = data["macAddress"].ToString().ToLower();
                // Uptime must match exactly, for example "2d 03:04:05" gives 183845 seconds; any
                // other shape throws FormatException.
                device.UptimeSeconds = Convert.ToInt64(TimeSpan.ParseExact(data["mgt"]["uptime"].ToString(), @"d\d\ hh\:mm\:ss", CultureInfo.CurrentCulture).TotalSeconds);
                device.Uptime = data["mgt"]["uptime"].ToString();
            } else {
                device.DeviceType = "MGT100";
                device.Hostname = data["name"].ToString();
                device.MacAddress = data["macaddr"].ToString().ToLower();
                device.UptimeSeconds = Convert.ToInt64(TimeSpan.ParseExact(data["uptime"].ToString(), @"d\d\ hh\:mm\:ss", CultureInfo.CurrentCulture).TotalSeconds);
                device.Uptime = data["uptime"].ToString();
            }

            return device;
        }
        #endregion
    }
}
