using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using BraviLin.Models;
using BraviLin.ViewModels;
using DeviceStandIn;
using Xunit;

namespace BraviLin.Tests
{
    /// <summary>
    /// Four stand-in devices on 127.0.0.2 to .5, shared by the tests of the "devices" collection.
    /// </summary>
    public sealed class StandInDevices : IDisposable
    {
        public const string Username = "admin", Password = "secret";

        public readonly List<SimulatedDevice> All = Program.Start(new[] {
            "olimex:1066000001:admin:secret", // 127.0.0.2, ETX8-SSA-277 (lighting)
            "olimex:1060000002:admin:secret", // 127.0.0.3, MGT500E
            "xpico:57:admin:secret",          // 127.0.0.4, MGT500
            "xpico:12:admin:secret"           // 127.0.0.5, MGT100
        });

        public void Dispose()
        {
            All.ForEach(d => d.Stop());
        }

        /// <summary>
        /// Asks one address for its details as the window's range scan does: the Olimex info route
        /// first, then the Xpico one when that gave no MAC address.
        /// </summary>
        public static async Task<Device> Find(MainViewModel vm, string address)
        {
            var device = new Device(IPAddress.Parse(address));
            var found = await vm.olimexDiscoverer.HTTPDiscoverDevice(device);
            if (found != null && found.MacAddress == null)
            {
                found = await vm.xpicoDiscoverer.HTTPDiscoverDevice(device);
            }
            return found?.MacAddress == null ? null : found;
        }
    }

    [CollectionDefinition("devices")]
    public class DevicesCollection : ICollectionFixture<StandInDevices>
    {
    }
}
