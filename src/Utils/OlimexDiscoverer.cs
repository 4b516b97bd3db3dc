/*
 * Finds devices that answer a UTF-8 "Volt" broadcast on port 22099 with the exact text "Server",
 * then turns the JSON they return for "/info" into a Device. The packet, port and route go to the
 * Discoverer base through the constructor, and the two overrides are the device-specific checks.
 * ParseResponse deserialises the reply and normalises the serial number. It then turns the uptime
 * seconds into both a number and a display string and picks a device type from the serial number's
 * first four digits.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using BraviLin.Models;

namespace BraviLin.Utils { 
    /// <summary>
    /// Pairs the raw payload of one UDP reply with the endpoint it came from. ValidatePacket reads
    /// only the payload.
    /// </summary>
    public class UDPResponse {
        public byte[] data;
        public IPEndPoint inEndpoint;

        public UDPResponse(byte[] data, IPEndPoint inEndpoint) {
            this.data = data;
            this.inEndpoint = inEndpoint;
        }
    }

    public class OlimexDiscoverer : Discoverer {
        #region Constants
        /// <summary>
        /// The message data to send out in the discovery packet.
        /// </summary>
        private const string DISCOVERY_PACKET = "Volt";

        /// <summary>
        /// The correct response from an Olimex device compared to USR devices.
        /// </summary>
        private const string DISCOVERY_RESPONSE = "Server";

        /// <summary>
        /// The port to broadcast the discovery packet.
        /// </summary>
        public const int DISCOVERY_PORT = 22099;

        /// <summary>
        /// The path to request on the device to get relevant information.
        /// </summary>
        private const string INFO_ROUTE = "/info";
        #endregion

        #region Constructor
        /// <summary>
        /// networkInterface is inherited and is set only after the base constructor has run.
        /// </summary>
        public OlimexDiscoverer(NetworkInterface currentInterface) : base(System.Text.Encoding.UTF8.GetBytes(DISCOVERY_PACKET), DISCOVERY_PORT, INFO_ROUTE) {
            networkInterface = currentInterface;
        }
        #endregion

        #region Inherited Methods

        protected override bool ValidatePacket(UDPResponse response) {
            // The match is exact and case-sensitive, so "server" or "Server " with trailing
            // whitespace is rejected.
            return System.Text.Encoding.UTF8.GetString(response.data).Equals(DISCOVERY_RESPONSE);
        }

        protected override Device ParseResponse(string response) {
            var settings = new JsonSerializerSettings();
            // JSON members with no matching Device property are ignored rather than causing an
            // error.
            settings.MissingMemberHandling = MissingMemberHandling.Ignore;
            Device device = JsonConvert.DeserializeObject<Device>(response, settings);

            // DeserializeObject returns null for input such as the JSON literal null. That case is
            // logged and raised as NoNullAllowedException.
            if(device == null) {
                Log.WarnFormat("Device is NULL: {0}", response);
                throw new NoNullAllowedException();
            }

            device.IsOlimex = true;

            // Replacing a null serial with an empty string keeps the StartsWith checks below from
            // throwing. An empty serial matches no case.
            if(device.SerialNumber == null) {
                device.SerialNumber = "";
            }

            // Calculate the timespan into seconds
            device.UptimeSeconds = Convert.ToInt64(device.Uptime);
            // Uptime arrives as a seconds count and must be read into UptimeSeconds before it is
            // overwritten. For example, "90061" gives 90061 seconds and a display string of "1d
            // 01:01:01".
            device.Uptime = TimeSpan.FromSeconds(Convert.ToDouble(device.Uptime)).ToString(@"d\d\ hh\:mm\:ss");

            // The first matching prefix wins. A serial matching no prefix keeps whatever
            // DeviceType was deserialised.
            switch (device.SerialNumber) {
                case var _ when device.SerialNumber.StartsWith("1039"):
                    device.DeviceType = "ETX8-SA";
                    break;
                case var _ when device.SerialNumber.StartsWith("1060"):
                    device.DeviceType = "MGT500E";
                    break;
                case var _ when device.SerialNumber.StartsWith("1061"):
                    device.DeviceType = "MGT500E-VALVABEX";
                    break;
                case var _ when device.SerialNumber.StartsWith("1066"):
                    device.DeviceType = "ETX8-SSA-277";
                    break;
                case var _ when device.SerialNumber.StartsWith("1097"):
                    device.DeviceType = "ETX8-VALVABEX";
                    break;
                case var _ when device.SerialNumber.StartsWith("1111"):
                    device.DeviceType = "Control Server";
                    // This prefix is the only case that clears the IsOlimex flag set above.
                    device.IsOlimex = false;
                    break;
                case var _ when device.SerialNumber.StartsWith("1122"):
                    device.DeviceType = "ETX8-DW-CEA";
                    break;
                case var _ when device.SerialNumber.StartsWith("1125"):
                    device.DeviceType = "CPCX-03";
                    break;
                case var _ when device.SerialNumber.StartsWith("1129"):
                    device.DeviceType = "CTX-MGT";
                    break;
                case var _ when device.SerialNumber.StartsWith("1133"):
                    device.DeviceType = "ETX8-DW-IB";
                    break;
                case var _ when device.SerialNumber.StartsWith("1149"):
                    device.DeviceType = "MGT600";
                    break;
            }
            
            return device;
        }
        #endregion
    }
}
