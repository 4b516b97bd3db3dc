// Stand-in for one embedded device that the tool talks to, for trying the tool and for its tests.
// It is not a device's software: it answers the discovery query over UDP and serves the HTTP routes
// that the tool calls, on port 80 of its own loopback address, and keeps what it is sent in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DeviceStandIn
{
    public class SimulatedDevice
    {
        public readonly IPAddress Address;
        /// <summary>
        /// An Xpico-style device answers the Xpico query and serves /getdata.json; the other kind
        /// answers "Volt" and serves the full API.
        /// </summary>
        public readonly bool IsXpico;
        public readonly string SerialNumber;
        public readonly string DevType;
        public readonly string MacAddress;
        public string Hostname;
        public string FirmwareVersion = "2.4.1";

        // What the device was sent, for a test in the same process to read.
        public readonly Dictionary<int, string> SlotLimits = new Dictionary<int, string>();
        public readonly Dictionary<int, int> Outputs = new Dictionary<int, int>();
        public readonly Dictionary<int, string> ChannelNames = new Dictionary<int, string>();
        public readonly List<string> SerialCommands = new List<string>();
        public JObject Network;
        public string UploadFileName;
        public string UpdateComponents;

        private readonly string username, password;
        private readonly DateTime started = DateTime.Now;
        private readonly HashSet<string> sessions = new HashSet<string>();
        private readonly HttpListener http = new HttpListener();
        private readonly UdpClient queries, replies;
        // -1 until an upload arrives; each poll then moves it on by a quarter.
        private int softwareProgress = -1, firmwareProgress = -1;

        /// <param name="id">the serial number of an Olimex-style device, or the devtype of an Xpico one</param>
        public SimulatedDevice(IPAddress address, bool isXpico, string id, string username, string password)
        {
            Address = address;
            IsXpico = isXpico;
            byte last = address.GetAddressBytes()[3];
            SerialNumber = isXpico ? "9000" + last : id;
            DevType = isXpico ? id : null;
            MacAddress = $"02:00:00:00:00:{last:x2}";
            Hostname = $"standin-{last}";
            this.username = username;
            this.password = password;

            int port = isXpico ? 30718 : 22099;
            queries = Bind(new IPEndPoint(IPAddress.Any, port));
            replies = Bind(new IPEndPoint(address, port));
            http.Prefixes.Add($"http://{address}:80/");
            http.Start();
            Task.Run(AnswerQueries);
            Task.Run(Serve);
        }

        public void Stop()
        {
            queries.Close();
            replies.Close();
            http.Close();
        }

        /// <summary>
        /// Broadcasts reach only a socket on the wildcard address, while a reply must leave from
        /// the device's own address, so each side gets a socket that shares the port.
        /// </summary>
        private static UdpClient Bind(IPEndPoint local)
        {
            var client = new UdpClient { ExclusiveAddressUse = false };
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(local);
            return client;
        }

        private async Task AnswerQueries()
        {
            byte[] query = IsXpico ? new byte[] { 0x00, 0x00, 0x00, 0xf6 } : Encoding.UTF8.GetBytes("Volt");
            byte[] answer = IsXpico ? new byte[] { 0x00, 0x00, 0x00, 0xf7 } : Encoding.UTF8.GetBytes("Server");
            try
            {
                while (true)
                {
                    UdpReceiveResult received = await queries.ReceiveAsync();
                    if (received.Buffer.SequenceEqual(query))
                    {
                        Console.WriteLine($"{Address} UDP query from {received.RemoteEndPoint}");
                        await Task.Delay(100);
                        replies.Send(answer, answer.Length, received.RemoteEndPoint);
                    }
                }
            }
            catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
            {
                // Stopped.
            }
        }

        private async Task Serve()
        {
            while (http.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await http.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = request.Url.AbsolutePath;
            Console.WriteLine($"{Address} {request.HttpMethod} {path} {body}");

            int status;
            JToken reply;
            lock (this)
            {
                try
                {
                    (status, reply) = Route(request.HttpMethod + " " + path, body, request.ContentType, request.Cookies["session"]?.Value, context.Response);
                }
                catch (Newtonsoft.Json.JsonReaderException)
                {
                    // A body that is not JSON is refused, as a device does.
                    (status, reply) = (400, null);
                }
            }

            context.Response.StatusCode = status;
            byte[] bytes = Encoding.UTF8.GetBytes(reply?.ToString(Newtonsoft.Json.Formatting.None) ?? (status == 404 ? "Not found" : ""));
            context.Response.ContentType = reply != null ? "application/json" : "text/plain";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, JToken) Route(string route, string body, string contentType, string session, HttpListenerResponse response)
        {
            if (route == "GET /info" && !IsXpico)
            {
                return (200, new JObject
                {
                    ["hostname"] = Hostname,
                    ["serialNumber"] = SerialNumber,
                    ["macAddress"] = MacAddress,
                    ["uptime"] = (long)(DateTime.Now - started).TotalSeconds,
                    ["tag"] = "1.8.0",
                    ["sha"] = "0a1b2c3"
                });
            }
            if (route == "GET /getdata.json" && IsXpico)
            {
                return (200, GetData());
            }
            if (route == "POST /login")
            {
                JObject credentials = JObject.Parse(body);
                if ((string)credentials["username"] != username || (string)credentials["password"] != password)
                {
                    return (401, null);
                }
                string token = Guid.NewGuid().ToString("N");
                sessions.Add(token);
                response.AppendHeader("Set-Cookie", $"session={token}; Path=/");
                return (200, new JObject());
            }
            if (session == null || !sessions.Contains(session))
            {
                return (401, null);
            }
            if (route == "POST /logout")
            {
                sessions.Remove(session);
                return (200, new JObject());
            }
            if (IsXpico)
            {
                if (route != "POST /serial_cmd")
                {
                    return (404, null);
                }
                SerialCommands.Add(body);
                return (200, new JObject());
            }

            Match match;
            switch (route)
            {
                case "GET /firmware/version":
                    return (200, new JObject
                    {
                        ["mgtVersion"] = new JObject { ["fwVersion"] = FirmwareVersion },
                        ["txVersion"] = new JObject
                        {
                            ["0"] = new JObject { ["fwVersion"] = "1.3.0", ["hwVersion"] = "B", ["compatibilityVersion"] = "3" },
                            ["1"] = new JObject { ["fwVersion"] = "1.3.1", ["hwVersion"] = "C", ["compatibilityVersion"] = "3" }
                        }
                    });
                case "POST /update":
                    UploadFileName = ReadUpload(body, contentType)["updateFile"];
                    softwareProgress = 0;
                    return (200, new JObject());
                case "GET /update":
                    // Reported IN_PROGRESS with a growing progress, then IDLE once done.
                    if (softwareProgress >= 0 && softwareProgress < 100)
                    {
                        softwareProgress += 25;
                    }
                    return (200, Progress(softwareProgress > 0 && softwareProgress < 100 ? "IN_PROGRESS" : "IDLE", Math.Max(softwareProgress, 0)));
                case "POST /firmware":
                    Dictionary<string, string> parts = ReadUpload(body, contentType);
                    UploadFileName = parts["updateFile"];
                    UpdateComponents = parts["updateComponents"];
                    firmwareProgress = 0;
                    return (200, new JObject());
                case "GET /firmware":
                    if (firmwareProgress < 0)
                    {
                        return (200, Progress("IDLE", 0));
                    }
                    firmwareProgress = Math.Min(firmwareProgress + 25, 100);
                    return (200, Progress(firmwareProgress < 100 ? "IN_PROGRESS" : "COMPLETE", firmwareProgress));
                case "POST /transmitters/local/analogOutput":
                    JObject analog = JObject.Parse(body);
                    foreach (int channel in analog["channels"].Values<int>())
                    {
                        Outputs[channel] = (int)analog["value"];
                    }
                    return (200, new JObject());
                case "POST /config/network":
                    Network = JObject.Parse(body);
                    return (200, new JObject());
                case "POST /config/hostname":
                    Hostname = (string)JObject.Parse(body)["hostname"];
                    return (200, new JObject());
                case var _ when (match = Regex.Match(route, @"^PUT /channels/slot:(\d+)$")).Success:
                    int slot = int.Parse(match.Groups[1].Value);
                    if (slot < 1 || slot > 8)
                    {
                        return (404, null);
                    }
                    SlotLimits[slot] = body;
                    return (200, new JObject());
                case var _ when (match = Regex.Match(route, @"^POST /channels/(\d+)/output$")).Success:
                    Outputs[int.Parse(match.Groups[1].Value)] = (int)JObject.Parse(body)["value"];
                    return (200, new JObject());
                case var _ when (match = Regex.Match(route, @"^PUT /channels/(\d+)$")).Success:
                    ChannelNames[int.Parse(match.Groups[1].Value)] = (string)JObject.Parse(body)["name"];
                    return (200, new JObject());
                default:
                    return (404, null);
            }
        }

        private static JObject Progress(string state, int progress)
        {
            return new JObject { ["state"] = state, ["progress"] = progress };
        }

        /// <summary>
        /// The Xpico layout: devtype "57" keeps name and uptime under "mgt", any other devtype at
        /// the top level.
        /// </summary>
        private JObject GetData()
        {
            string uptime = (DateTime.Now - started).ToString(@"d\d\ hh\:mm\:ss");
            var mgt = new JObject { ["serialNo"] = SerialNumber, ["gatewayVer"] = "v3.2.0", ["fwVer"] = FirmwareVersion };
            var data = new JObject { ["devtype"] = DevType, ["mgt"] = mgt };
            if (DevType == "57")
            {
                mgt["name"] = Hostname;
                mgt["uptime"] = uptime;
                data["macAddress"] = MacAddress.ToUpper();
            }
            else
            {
                data["name"] = Hostname;
                data["uptime"] = uptime;
                data["macaddr"] = MacAddress.ToUpper();
            }
            return data;
        }

        /// <summary>
        /// Reads a multipart form: each part's file name where it has one, else its text.
        /// </summary>
        private static Dictionary<string, string> ReadUpload(string body, string contentType)
        {
            var parts = new Dictionary<string, string>();
            string boundary = "--" + Regex.Match(contentType, "boundary=\"?([^\";]+)").Groups[1].Value;
            foreach (string part in body.Split(new[] { boundary }, StringSplitOptions.None))
            {
                int split = part.IndexOf("\r\n\r\n");
                if (split < 0)
                {
                    continue;
                }
                string headers = part.Substring(0, split);
                Match name = Regex.Match(headers, "(?:^|;)\\s*name=\"?([^\";\r\n]+)", RegexOptions.Multiline);
                Match file = Regex.Match(headers, "filename=\"?([^\";\r\n]+)");
                parts[name.Groups[1].Value] = file.Success ? file.Groups[1].Value : part.Substring(split + 4).TrimEnd('\r', '\n');
            }
            return parts;
        }
    }
}
