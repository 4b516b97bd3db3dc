/*
 * Finds devices on the local network by sending a UDP discovery packet, by IPv4 broadcast or IPv6
 * multicast. It collects replies until a one-second receive timeout passes with none, then queries
 * each replying address over HTTP for its details. A subclass supplies the packet, port and info
 * route through the constructor, decides which replies count in ValidatePacket, and turns the JSON
 * info body into a Device in ParseResponse. networkInterface must be set before either UDP
 * discovery runs, because the local bind addresses come from it. Each device found is passed to
 * the callback set with OnDiscover, while IPRangeDiscovery only pings addresses and returns
 * pending results without using the callback.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Net.NetworkInformation;
using BraviLin.Models;

namespace BraviLin.Utils
{
    public abstract class Discoverer
    {
        protected static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void DiscoverCallback(Device device);
        /// <summary>
        /// Defaults to a no-op, so the discovery paths can invoke it even if OnDiscover was never
        /// called.
        /// </summary>
        protected DiscoverCallback OnDiscoverCallback = (Device device) => { };

        /// <summary>
        /// Must be assigned before IPv4Discovery or IPv6Discovery, because GetIPv4 and GetIPv6 read
        /// its unicast addresses and throw on null.
        /// </summary>
        public NetworkInterface networkInterface;

        int discoveryPort;
        byte[] discoveryPacket;
        string infoRoute;
        public Discoverer(byte[] discoveryPacket, int discoveryPort, string infoRoute)
        {
            this.discoveryPacket = discoveryPacket;
            this.discoveryPort = discoveryPort;
            this.infoRoute = infoRoute;
        }

        /// <summary>
        /// Returns the first IPv4 unicast address of networkInterface, or IPAddress.Any when it has
        /// none, so the bind below still has an address to use.
        /// </summary>
        private IPAddress GetIPv4()
        {
            foreach (UnicastIPAddressInformation ip in networkInterface.GetIPProperties().UnicastAddresses)
            {
                if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip.Address;
                }
            }
            return IPAddress.Any;
        }
        /// <summary>
        /// Same search as GetIPv4, but for IPv6, falling back to IPAddress.IPv6Any.
        /// </summary>
        private IPAddress GetIPv6()
        {
            foreach (UnicastIPAddressInformation ip in networkInterface.GetIPProperties().UnicastAddresses)
            {
                if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    return ip.Address;
                }
            }
            return IPAddress.IPv6Any;
        }

        //callback will be called when a device is discovered. Signature: void callback(Device device);
        public void OnDiscover(DiscoverCallback callback)
        {
            // Replaces any earlier callback, so only one is kept.
            OnDiscoverCallback = callback;
        }

        /// <summary>
        /// Broadcasts the packet on discoveryPort, listens on the same local address and port, then
        /// queries every accepted reply and awaits those queries before finishing.
        /// </summary>
        public async Task IPv4Discovery()
        {
            IPEndPoint BROADCAST = new IPEndPoint(IPAddress.Broadcast, discoveryPort);

            IPEndPoint BINDING_LOCAL = new IPEndPoint(GetIPv4(), discoveryPort);
            IPEndPoint RESPONSE_LOCAL = new IPEndPoint(GetIPv4(), discoveryPort);

            using (var udpServer = new UdpClient())
            {
                // The listener and the sender bind the same local endpoint, which needs
                // ReuseAddress on both sockets. The listener is bound first, so it is already
                // bound when the packet goes out.
                udpServer.ExclusiveAddressUse = false;
                udpServer.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udpServer.Client.Bind(BINDING_LOCAL);
                // Each Receive waits at most 1000 ms, and WaitForResponses relies on that timeout
                // to stop collecting.
                udpServer.Client.ReceiveTimeout = 1000;

                List<UDPResponse> responses;
                using (var udpClient = new UdpClient())
                {
                    udpClient.ExclusiveAddressUse = false;
                    udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    udpClient.Client.Bind(BINDING_LOCAL);
                    // Sends only the first four bytes of discoveryPacket; a packet shorter than
                    // four bytes makes Send throw.
                    udpClient.Send(discoveryPacket, 4, BROADCAST);
                    udpClient.Close();
                }

                // Runs synchronously on the calling thread until one second passes with no reply,
                // and closes udpServer before returning.
                responses = WaitForResponses(udpServer, RESPONSE_LOCAL);

                await QueryResponses(responses);
            }

        }

        //Discover devices using IPv6 multicast UDP requests https://en.wikipedia.org/wiki/Multicast_address#IPv6
        public async Task IPv6Discovery()
        {
            //IPv6 with UDP
            IPEndPoint BINDING_LOCAL = new IPEndPoint(GetIPv6(), discoveryPort);
            IPEndPoint RESPONSE_LOCAL = new IPEndPoint(GetIPv6(), discoveryPort);
            // Replaces the bind address with the first host address that is IPv6, not link-local
            // and not Teredo; RESPONSE_LOCAL keeps the interface address.
            foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (address.AddressFamily.Equals(AddressFamily.InterNetworkV6) && !address.IsIPv6LinkLocal && !address.IsIPv6Teredo)
                {
                    BINDING_LOCAL = new IPEndPoint(address, discoveryPort);
                    break;
                }
            }

            IPAddress multicastAddress = IPAddress.Parse("FF02::1");
            IPv6MulticastOption option = new IPv6MulticastOption(multicastAddress);  // link-local all-nodes multicast group
            // The option was built with only a group address, so this index is 0 and lets the
            // system choose the interface.
            long multicastIndex = option.InterfaceIndex;

            using (var udpServer = new UdpClient(AddressFamily.InterNetworkV6))
            {
                udpServer.ExclusiveAddressUse = false;
                udpServer.JoinMulticastGroup((int)multicastIndex, multicastAddress);

                // Closes and replaces the socket that joined the multicast group. The listener
                // therefore uses a fresh dual-mode socket and does not keep that membership.
                udpServer.Client.Close();
                udpServer.Client = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);
                // Turning IPv6Only off makes the socket dual-mode, so replies can arrive from
                // IPv4-mapped addresses, which QueryResponse converts back to IPv4.
                udpServer.Client.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
                udpServer.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
               udpServer.Client.Bind(BINDING_LOCAL);

                // Uses the same one-second per-receive timeout that ends WaitForResponses.
                udpServer.Client.ReceiveTimeout = 1000;

                using UdpClient udpSend = new UdpClient(AddressFamily.InterNetworkV6);
                udpSend.JoinMulticastGroup((int)multicastIndex, multicastAddress);

                // The multicast target uses the Olimex discovery port, not discoveryPort. Replies
                // are still received on discoveryPort.
                IPEndPoint multicastEndpoint = new IPEndPoint(multicastAddress, OlimexDiscoverer.DISCOVERY_PORT);
                udpSend.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // ReuseAddress is set before Bind because the listener already holds this
                // endpoint.
                udpSend.Client.Bind(BINDING_LOCAL);

                // As in IPv4Discovery, only the first four bytes of the packet are sent.
                udpSend.Send(discoveryPacket, 4, multicastEndpoint);
                udpSend.Close();

                List<UDPResponse> responses = WaitForResponses(udpServer, RESPONSE_LOCAL);

                await QueryResponses(responses);
            }
        }

        /// <summary>
        /// Adds every datagram, with the sender endpoint reported by that Receive, until a receive
        /// times out. Any other error is logged and ends collection, keeping the replies already
        /// gathered. The server socket is closed on both paths, so the caller's UdpClient cannot be
        /// reused afterwards.
        /// </summary>
        private List<UDPResponse> WaitForResponses(UdpClient udpServer, IPEndPoint inEndPoint)
        {
            List<UDPResponse> responses = new List<UDPResponse>();

            try
            {
                while (true)
                {
                    byte[] response_bytes = udpServer.Receive(ref inEndPoint);
                    responses.Add(new UDPResponse(response_bytes, inEndPoint));
                }
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
            {
                udpServer.Close();
            }
            catch (Exception ex)
            {
                Log.Error("WaitForResponses:", ex);
                udpServer.Close();
            }
            return responses;
        }
        /// <summary>
        /// The filter QueryResponses applies to each reply before any HTTP query is made for it.
        /// </summary>
        protected abstract bool ValidatePacket(UDPResponse response);

        /// <summary>
        /// Fetches info for one replying address and fills in IPv4/IPv6 from the sender before
        /// invoking the callback. A null result from GetDeviceInfo skips the callback, but a bare
        /// Device returned for a non-success or non-JSON reply is still reported. Exceptions are
        /// logged, so they never reach Task.WhenAll.
        /// </summary>
        private async Task QueryResponse(UDPResponse response)
        {
            IPAddress IP = response.inEndpoint.Address;
            Device device = new Device(IP);
            try
            {
                device = await GetDeviceInfo(device);
                if (device == null)
                {
                    return;
                }
                if (IP.AddressFamily.Equals(AddressFamily.InterNetwork))
                {
                    device.IPv4 = IP.ToString();
                }
                else if (IP.IsIPv4MappedToIPv6)
                {
                    device.IPv4 = IP.MapToIPv4().ToString();
                }
                if (IP.AddressFamily.Equals(AddressFamily.InterNetworkV6))
                {
                    // Drops the scope id; for example fe80::1%3 becomes fe80::1.
                    if (IP.ToString().Contains('%'))
                    {
                        device.IPv6 = IP.ToString().Substring(0, IP.ToString().IndexOf('%'));
                    }
                    else
                    {
                        device.IPv6 = IP.ToString();
                    }
                }
                OnDiscoverCallback(device);
            }
            catch (Exception e)
            {
                Log.Warn("QueryResponse", e);
            }
        }

        /// <summary>
        /// Skips replies that fail ValidatePacket or that come from any of this host's own
        /// addresses, then runs the remaining HTTP queries concurrently and waits for all of them.
        /// An empty list completes at once.
        /// </summary>
        private async Task QueryResponses(List<UDPResponse> responses)
        {
            IPAddress[] currentAddresses = Dns.GetHostAddresses(Dns.GetHostName());
            List<Task> queries = new List<Task>();
            foreach (UDPResponse response in responses)
            {
                if (ValidatePacket(response) && !currentAddresses.Contains(response.inEndpoint.Address))
                {
                    queries.Add(QueryResponse(response));
                }
            }
            await Task.WhenAll(queries);
        }

        /// <summary>
        /// Returns one pending task per address, which resolves to null on failure. Both ends are
        /// included. For example, .10 to .20 probes .10 to .20, and a start greater than the end
        /// gives an empty list.
        /// </summary>
        public static List<Task<Device>> IPRangeDiscovery(IPAddress rangeStart, IPAddress rangeEnd)
        {
            //Only tests a /24 range defined by the start and end ips
            byte[] rangeStartBytes = rangeStart.GetAddressBytes();
            byte[] rangeEndBytes = rangeEnd.GetAddressBytes();
            if (rangeStartBytes[0] != rangeEndBytes[0] || rangeStartBytes[1] != rangeEndBytes[1] || rangeStartBytes[2] != rangeEndBytes[2])
            {
                throw new ArgumentOutOfRangeException("The IP range must be within a single /24");
            }
            byte rangeStartByte = rangeStartBytes[3];
            byte rangeEndByte = rangeEndBytes[3];
            List<Task<Device>> tasks = new List<Task<Device>>();

            // A single address is pinged directly, without a separate worker task.
            if (rangeStartByte == rangeEndByte)
            {
                tasks.Add(Discoverer.PingDevice(new IPAddress(new byte[] {
                                                                rangeStartBytes[0],
                                                                rangeStartBytes[1],
                                                                rangeStartBytes[2],
                                                                rangeStartByte
                                                            })));
            }
            else
            {
                // An int counter, so that an end of 255 does not wrap the loop around.
                for (int i = rangeStartByte; i <= rangeEndByte; i++)
                {
                    // The loop value is copied so each lambda captures its own address rather than
                    // the shared loop variable.
                    byte node = (byte)i;
                    // Each probe starts as a LongRunning task. Unwrap turns the Task<Task<Device>>
                    // that StartNew returns for the async lambda into a Task<Device> that
                    // completes with the ping result.
                    tasks.Add(Task.Factory.StartNew(async () => await Discoverer.PingDevice(new IPAddress(new byte[] {
                                                            rangeStartBytes[0],
                                                            rangeStartBytes[1],
                                                            rangeStartBytes[2],
                                                            node
                                                        })), TaskCreationOptions.LongRunning).Unwrap());
                }
            }

            return tasks;
        }

        /// <summary>
        /// Pings with a 1000 ms timeout and retries once with 2000 ms, so a silent host takes about
        /// 3 s. It returns null if both pings fail or anything throws; otherwise it returns a
        /// Device with its addresses filled in as in QueryResponse. No HTTP query is made.
        /// </summary>
        protected static async Task<Device> PingDevice(IPAddress addr)
        {
            using Ping ping = new Ping();
            // While this is false, an address that answers no ping is not returned as a device.
            bool skipPingForTesting = false;
            try
            {
                if (!skipPingForTesting)
                {
                    PingReply reply = await ping.SendPingAsync(addr, 1000);
                    if (reply.Status != IPStatus.Success)
                    {
                        //Retry ICMP in case of a slow network
                        reply = await ping.SendPingAsync(addr, 2000);
                        if (reply.Status != IPStatus.Success)
                        {
                            Log.DebugFormat("Ping failed to {0}: {1}", addr, reply.Status);
                            return null;
                        }
                    }
                    Log.DebugFormat("PingDevice response from {0}", addr);
                }

                Device device = new Device(addr);
                if (addr.AddressFamily.Equals(AddressFamily.InterNetwork))
                {
                    device.IPv4 = addr.ToString();
                }
                else if (addr.IsIPv4MappedToIPv6)
                {
                    device.IPv4 = addr.MapToIPv4().ToString();
                }
                if (addr.AddressFamily.Equals(AddressFamily.InterNetworkV6))
                {
                    if (addr.ToString().Contains('%'))
                    {
                        device.IPv6 = addr.ToString().Substring(0, addr.ToString().IndexOf('%'));
                    }
                    else
                    {
                        device.IPv6 = addr.ToString();
                    }
                }

                return device;
            }
            catch (Exception e)
            {
                Log.Warn("PingDevice", e);
                return null;
            }
        }

        /// <summary>
        /// Called by GetDeviceInfo only for an application/json reply; the caller's IPv4 and IPv6
        /// then overwrite those of the returned Device.
        /// </summary>
        protected abstract Device ParseResponse(string response);

        /// <summary>
        /// Queries a known device over HTTP without UDP. The callback fires only when the result
        /// has a MacAddress, so a bare Device returned for a non-success or non-JSON reply is
        /// returned but not reported. Null comes back on any failure.
        /// </summary>
        public async Task<Device> HTTPDiscoverDevice(Device device)
        {
            try
            {
                Device returnDevice = await GetDeviceInfo(device);

                if (returnDevice?.MacAddress != null)
                {
                    Log.InfoFormat("HTTPDiscover {0} s/n {1} at {2}", returnDevice.DeviceType, returnDevice.SerialNumber, returnDevice.IP);
                    OnDiscoverCallback(returnDevice);
                }
                return returnDevice;
            }
            catch (Exception e)
            {
                Log.Warn("HTTPDiscoverDevice", e);
                return null;
            }
        }

        /// <summary>
        /// GETs device.Url + infoRoute with a 6 s timeout and gives one of three results. Null
        /// comes back for an HttpRequestException or any other exception, including a timeout or a
        /// reply with no Content-Type header. The input device comes back unchanged for a
        /// non-success status or a media type other than application/json. Otherwise the parsed
        /// device comes back, carrying the input's IPv4 and IPv6.
        /// </summary>
        protected async Task<Device> GetDeviceInfo(Device device)
        {
            string url = device.Url + infoRoute;
            try
            {
                using HttpClient client = new HttpClient
                {
                    DefaultRequestHeaders =
                    {
                        Accept = { new MediaTypeWithQualityHeaderValue("application/json") }
                    },
                    Timeout = TimeSpan.FromSeconds(6)
                };

                using HttpResponseMessage response = await client.GetAsync(url);

                if (!response.IsSuccessStatusCode)
                {
                    Log.DebugFormat("HTTP status {0} from {1}", response.StatusCode, url);
                    return device;
                }
                Log.DebugFormat("HTTP response {0} ({1}) from {2}", response.StatusCode, response.Content.Headers.ContentType.MediaType, url);

                if (response.Content.Headers.ContentType.MediaType != "application/json")
                {
                    return device;
                }
                string body = await response.Content.ReadAsStringAsync();
                Device ret = ParseResponse(body);
                // The addresses from ParseResponse are replaced with the caller's, so the result
                // keeps the address the query actually reached.
                ret.IPv4 = device.IPv4;
                ret.IPv6 = device.IPv6;
                return ret;
            }
            catch (HttpRequestException e)
            {
                Log.DebugFormat("GetDeviceInfo err from {1}: {0}", e.Message, device.IP);
                return null;
            }
            catch (Exception e)
            {
                Log.Warn("GetDeviceInfo err from "+device.IP, e);
                return null;
            }
        }
    }
}
