/*
 * Makes authenticated changes to a device through its HTTP API: login, software and firmware
 * upload, lighting limits, channel outputs, static or DHCP networking, hostname and channel names.
 * Each operation builds its own HttpClient over a fresh CookieContainer and calls AuthorizeAsync
 * first. Any session cookie from the login is then sent with the later requests on that same
 * client, so login must come before the request. Most operations return only whether the device
 * answered with a success status. The two upload methods also hand back the still-open client on
 * success, leaving the caller to dispose it.
 */
using log4net;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Security.Cryptography;
using System.Reflection;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Net.Http;
using BraviLin.Models;

namespace BraviLin.Utils
{
    public static class Update
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string SOFTWARE_UPDATE_ROUTE = "/update";
        private const string FIRMWARE_UPDATE_ROUTE = "/firmware";
        /// <summary>
        /// The channel number is appended directly; for example, channel 3 gives /channels/slot:3.
        /// </summary>
        private const string LIGHTING_UPDATE_ROUTE = "/channels/slot:";
        private const string OUTPUT_LIGHTING_UPDATE_ROUTE = "/transmitters/local/analogOutput";
        /// <summary>
        /// "{id}" is replaced with the channel number before use.
        /// </summary>
        private const string OUTPUT_NONLIGHTING_UPDATE_ROUTE = "/channels/{id}/output";

        private const string NETWORK_UPDATE_ROUTE = "/config/network";
        private const string GET_TRANSMITTER_NAME_ROUTE = "/transmitters/local";
        private const string SET_TRANSMITTER_NAME_ROUTE = "/transmitters/{id}";
        private const string HOSTNAME_ROUTE = "/config/hostname";
        private const string CHANNEL_UPDATE_ROUTE = "/channels/{id}";
        // Olimex:
        private const string SERIAL_CMD_ROUTE = "/serial_cmd";
        private const string TRANSMITTER_NAME_UPDATE_ROUTE = "/transmitters/";

        private const string LOGIN_ROUTE = "/login";



        /// <summary>
        /// Posts the credentials as JSON on the caller's client, so any cookies in the reply land
        /// in that client's container. Returns false on a non-success status; network errors
        /// propagate, since nothing here catches them.
        /// </summary>
        public async static Task<bool> AuthorizeAsync(Device device, string username, string password, HttpClient client)
        {
            string url = device.Url + LOGIN_ROUTE;
            // The credentials are written as escaped JSON strings, so a quote or backslash in the
            // username or password reaches the device as typed.
            HttpContent content = new StringContent("{ \"username\": " + JsonConvert.ToString(username) + ", \"password\":" + JsonConvert.ToString(password) + " }", Encoding.UTF8, "application/json");
            HttpResponseMessage response = await client.PostAsync(url, content);

            if (!response.IsSuccessStatusCode)
                Log.DebugFormat("Auth failed on {0}", device.IP);

            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Uploads the package as multipart field "updateFile", with debPackageName as the file
        /// name. On success the logged-in client is returned undisposed for the caller to reuse and
        /// dispose. On a login or upload failure the client is disposed and null is returned.
        /// </summary>
        public async static Task<(bool, HttpClient)> SoftwareUpdate(Device device, string username, string password, byte[] debPackage, string debPackageName)
        {
            CookieContainer cookies = new CookieContainer();
            HttpClientHandler handler = new HttpClientHandler
            {
                CookieContainer = cookies
            };
            HttpClient client = new HttpClient(handler);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            string updateUrl = device.Url + SOFTWARE_UPDATE_ROUTE;

            if (!await AuthorizeAsync(device, username, password, client))
            {
                client.Dispose();
                return (false, null);
            }

            Log.InfoFormat("Starting SW update to {0} s/n {1}", device.IP, device.SerialNumber);
            var content = new MultipartFormDataContent();
            var deb = new ByteArrayContent(debPackage, 0, debPackage.Length);
            content.Add(deb, "updateFile", debPackageName);
            HttpResponseMessage response = await client.PostAsync(updateUrl, content);

            if (!response.IsSuccessStatusCode)
            {
                Log.WarnFormat("Failed to SW update {0}: status code {1}", device.IP, response.StatusCode);
                client.Dispose();
                return (false, null);
            }

            Log.DebugFormat("SW update to {0} sent OK", device.IP);
            return (true, client);
        }
        /// <summary>
        /// Works like SoftwareUpdate, adding a second multipart field "updateComponents" that holds
        /// the JSON from components.ToJson().
        /// </summary>
        public async static Task<(bool, HttpClient)> FirmwareUpdate(Device device, string username, string password, byte[] firmware, string firmwareName, FirmwareComponent components)
        {
            CookieContainer cookies = new CookieContainer();
            HttpClientHandler handler = new HttpClientHandler
            {
                CookieContainer = cookies
            };
            HttpClient client = new HttpClient(handler);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            string updateUrl = device.Url + FIRMWARE_UPDATE_ROUTE;

            if (!await AuthorizeAsync(device, username, password, client))
            {
                client.Dispose();
                return (false, null);
            }

            Log.InfoFormat("Starting FW update to {0} s/n {1}", device.IP, device.SerialNumber);
            var content = new MultipartFormDataContent();
            var bytes = new ByteArrayContent(firmware, 0, firmware.Length);
            // Labels the firmware part as a zip archive instead of leaving its content type unset.
            bytes.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            content.Add(bytes, "updateFile", firmwareName);
            content.Add(new StringContent(components.ToJson(), Encoding.UTF8, "application/json"), "updateComponents");

            HttpResponseMessage response = await client.PostAsync(updateUrl, content);

            if (!response.IsSuccessStatusCode)
            {
                Log.WarnFormat("Failed to FW update {0}: status code {1}", device.IP, response.StatusCode);
                client.Dispose();
                return (false, null);
            }

            Log.DebugFormat("FW update to {0} sent OK", device.IP);
            return (true, client);
        }
        /// <summary>
        /// Sends the same limits to channels 1 through 8, one PUT at a time, and stops at the first
        /// failure. When false comes back, earlier channels may already be changed.
        /// </summary>
        public async static Task<bool> LightingUpdate(Device device, string username, string password, int nominalLimit, int maxLimit)
        {
            CookieContainer cookies = new CookieContainer();
            HttpClientHandler handler = new HttpClientHandler
            {
                CookieContainer = cookies
            };
            using HttpClient client = new HttpClient(handler);
            int totalChannels = 8; // always 8

            string updateUrl = device.Url + LIGHTING_UPDATE_ROUTE;

            Log.InfoFormat("Setting lighting params on {0}", device.IP);
            if (!await AuthorizeAsync(device, username, password, client))
            {
                return false;
            }

            // The limits are sent as JSON strings; for example, 80 and 100 give
            // {"nominalLimit":"80","maxLimit":"100","outputMode":0}.
            string lightingJson = $"{{\"nominalLimit\":\"{nominalLimit}\",\"maxLimit\":\"{maxLimit}\",\"outputMode\":0}}";

            // use the lighting set action for each channel.
            for (int i = 1; i < totalChannels + 1; i++)
            {
                HttpResponseMessage lightingResponse = await client.PutAsync($"{updateUrl}{i}", new StringContent(lightingJson, Encoding.UTF8, "application/json"));

                if (!lightingResponse.IsSuccessStatusCode)
                {
                    Log.WarnFormat("Lighting params failed: {0}", lightingResponse.StatusCode);
                    return false;
                }
                Log.DebugFormat("Lighting params set channel {0} success", i);
            }
            Log.DebugFormat("Lighting params set on {0} OK", device.IP);
            return true;
        }

        /// <summary>
        /// With lighting set, one POST covers all channels, and value is taken as a percentage
        /// scaled to 0..255. Otherwise each channel is switched on or off with its own request, in
        /// a format chosen by device type.
        /// </summary>
        public async static Task<bool> OutputUpdate(Device device, string username, string password, int[] channels, int value, bool lighting = false)
        {
            CookieContainer cookies = new CookieContainer();
            HttpClientHandler handler = new HttpClientHandler
            {
                CookieContainer = cookies
            };
            using HttpClient client = new HttpClient(handler);

            Log.InfoFormat("Setting channel output on {0}", device.IP);
            if (!await AuthorizeAsync(device, username, password, client))
            {
                return false;
            }

            HttpResponseMessage response = null;

            if (lighting)
            {
                string updateUrl = device.Url + OUTPUT_LIGHTING_UPDATE_ROUTE;
                // Convert.ToInt32 rounds halves to even: 100 gives 255, and 50 gives 127.5, which
                // becomes 128.
                int lightingValue = Convert.ToInt32((value / 100.0) * 255);
                string json = $"{{\"value\":{lightingValue},\"channels\":[{string.Join(",", channels)}]}}";
                response = await client.PostAsync(updateUrl, new StringContent(json, Encoding.UTF8, "application/json"));
            }
            else
            {
                // Any nonzero value, negative included, switches the output on.
                int jsonValue = (value == 0) ? 0 : 1;
                if (device.IsOlimex)
                {
                    // Posts once per channel; only the last channel's status decides the result,
                    // and failures on earlier channels are only logged.
                    foreach (int i in channels)
                    {
                        string updateUrl = device.Url + OUTPUT_NONLIGHTING_UPDATE_ROUTE.Replace("{id}", i.ToString());
                        string json = $"{{\"value\":{jsonValue}}}";
                        response = await client.PostAsync(updateUrl, new StringContent(json, Encoding.UTF8, "application/json"));
                        Log.DebugFormat("Set output response for ch {0}: {1}", i, response.StatusCode);
                    }
                }
                else if (device.DeviceType.Equals("MGT500"))
                {
                    foreach (int ch in channels)
                    {
                        // MGT takes raw TX commands
                        string command = $"256>{ch}/TXC/0/{jsonValue}"; 
                        response = await client.PostAsync(device.Url + SERIAL_CMD_ROUTE, new StringContent(command, Encoding.UTF8, "text/plain"));
                        Log.DebugFormat("Set output response for ch {0}: {1}", ch, response.StatusCode);
                    }

                }
            }

            // False when no request was sent, as when channels is empty or neither device-type
            // branch matched.
            return (response != null) ? response.IsSuccessStatusCode : false;
        }
        /// <summary>
        /// Sends a "Static" network config with each value placed between quotes as given. The
        /// reply body is read and logged at debug level whatever its status.
        /// </summary>
        public async static Task<bool> NetworkUpdateStatic(Device device, string username, string password, string newIp, string subnetMask, string gateway, string dns)
        {
            CookieContainer cookies = new CookieContainer();
            HttpClientHandler handler = new HttpClientHandler
            {
                CookieContainer = cookies
            };
            using HttpClient client = new HttpClient(handler);

            Log.InfoFormat("Set network on {0} s/n {1} to {2}, mask {3} gw {4} dns {5}", device.IP, device.SerialNumber, newIp, subnetMask, gateway, dns);

            string updateUrl = device.Url + NETWORK_UPDATE_ROUTE;

            if (!await AuthorizeAsync(device, username, password, client))
            {
                return false;
            }

            string json = "{\"type\":\"Static\",\"address\":\"" + newIp + "\",\"subnetMask\":\"" + subnetMask + "\",\"gateway\":\"" + gateway + "\",\"dns\":\"" + dns + "\"}";

            HttpResponseMessage response = await client.PostAsync(updateUrl, new StringContent(json, Encoding.UTF8, "application/json"));

            var msg = await response.Content.ReadAsStringAsync();
            Log.Debug(msg);

            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Switches the device to DHCP. The returned string is empty on every path, so only the
        /// bool reflects the device's answer.
        /// </summary>
        public async static Task<(bool, string)> NetworkUpdateDHCP(Device device, string username, string password, string dns)
        {
            CookieContainer cookies = new CookieContainer();
            HttpClientHandler handler = new HttpClientHandler
            {
                CookieContainer = cookies
            };
            using HttpClient client = new HttpClient(handler);

            Log.InfoFormat("Set network on {0} s/n {1} to DHCP", device.IP, device.SerialNumber);

            string updateUrl = device.Url + NETWORK_UPDATE_ROUTE;

            if (!await AuthorizeAsync(device, username, password, client))
            {
                return (false, "");
            }

            string json = "{\"type\":\"DHCP\"}";

            HttpResponseMessage response = await client.PostAsync(updateUrl, new StringContent(json, Encoding.UTF8, "application/json"));

            string msg = await response.Content.ReadAsStringAsync();
            Log.Debug(msg);

            string client_id = "";
            return (response.IsSuccessStatusCode, client_id);
        }

        public async static Task<bool> HostnameUpdate(Device device, string username, string password, string hostname)
        {
            CookieContainer cookies = new CookieContainer();
            HttpClientHandler handler = new HttpClientHandler
            {
                CookieContainer = cookies
            };
            using HttpClient client = new HttpClient(handler);

            Log.InfoFormat("Set hostname on {0} s/n {1} to {2}", device.IP, device.SerialNumber, hostname);

            string updateUrl = device.Url + HOSTNAME_ROUTE;

            if (!await AuthorizeAsync(device, username, password, client))
            {
                return false;
            }

            // For example, hostname "lab1" gives {"hostname":"lab1"}.
            string json = "{\"hostname\":\"" + hostname + "\"}";

            HttpResponseMessage response = await client.PostAsync(updateUrl, new StringContent(json, Encoding.UTF8, "application/json"));

            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Renames channel id with a PUT to that channel's route. The name is inserted into the
        /// JSON as an escaped string.
        /// </summary>
        public async static Task<bool> LabelUpdate(Device device, string username, string password, int id, string name)
        {
            CookieContainer cookies = new CookieContainer();
            HttpClientHandler handler = new HttpClientHandler
            {
                CookieContainer = cookies
            };
            using HttpClient client = new HttpClient(handler);

            Log.InfoFormat("Set label on {0} s/n {1} to {2}", device.IP, device.SerialNumber, name);

            string updateUrl = device.Url + CHANNEL_UPDATE_ROUTE.Replace("{id}", id.ToString());

            if (!await AuthorizeAsync(device, username, password, client))
            {
                return false;
            }

            // JsonConvert.ToString quotes and escapes the name, so "A\"B" reaches the device as a
            // valid JSON string.
            string json = "{\"name\":" + JsonConvert.ToString(name) + "}";
            HttpResponseMessage response = await client.PutAsync(updateUrl, new StringContent(json, Encoding.UTF8, "application/json"));

            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// The firmware parts to update, serialized by ToJson into the "updateComponents" field of
        /// FirmwareUpdate.
        /// </summary>
        public struct FirmwareComponent
        {
            private bool mgt;
            private int[] tx;
            private int[] mcs;

            public FirmwareComponent(bool mgt, int[] tx, int[] mcs)
            {
                this.mgt = mgt;
                this.tx = tx;
                this.mcs = mcs;
            }

            public string ToJson()
            {
                // bool.ToString() gives "True" or "False", so it is lowercased to a JSON literal.
                // For example, mgt=true, tx={1,2} and mcs={} give
                // {"mgt":true,"tx":[1,2],"mcs":[]}. A null array, as in a default struct, makes
                // string.Join throw.
                return $"{{\"mgt\":{this.mgt.ToString().ToLower()},\"tx\":[{string.Join(",", this.tx)}],\"mcs\":[{string.Join(",", this.mcs)}]}}";
            }
        }
    }
}
