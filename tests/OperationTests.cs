using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using BraviLin.Models;
using BraviLin.Utils;
using BraviLin.ViewModels;
using Xunit;
using static BraviLin.Tests.StandInDevices;

namespace BraviLin.Tests
{
    /// <summary>
    /// One test for each operation of the window, each against the stand-in devices.
    /// </summary>
    [Collection("devices")]
    public class OperationTests
    {
        private readonly StandInDevices standIn;

        /// <summary>
        /// xUnit passes the one fixture of the "devices" collection to every test class instance,
        /// so all tests here talk to the same devices.
        /// </summary>
        public OperationTests(StandInDevices standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public async Task Discovery_lists_each_device_once_with_its_type()
        {
            var vm = new MainViewModel();
            // The constructor picks the first IPv4 interface that is up and not loopback, so both
            // discoverers are switched to loopback to make their broadcasts reach the devices on
            // 127.0.0.x.
            var loopback = NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
            vm.olimexDiscoverer.networkInterface = loopback;
            vm.xpicoDiscoverer.networkInterface = loopback;

            // Discovery runs twice: OnDeviceDiscovered replaces a device that is equal to one
            // already listed, so the second pass must leave each device listed once rather than
            // twice.
            await vm.Discover();
            await vm.Discover();

            Assert.False(vm.Discovering);
            // Sorting the strings makes the check independent of the order in which replies
            // arrive.
            Assert.Equal(new[] { "127.0.0.2 ETX8-SSA-277", "127.0.0.3 MGT500E", "127.0.0.4 MGT500", "127.0.0.5 MGT100" },
                         vm.Devices.Select(d => d.IPv4 + " " + d.DeviceType).OrderBy(s => s));
        }

        [Fact]
        public async Task Range_scan_finds_the_devices_up_to_the_end_address()
        {
            var vm = new MainViewModel();

            var probed = await Task.WhenAll(Discoverer.IPRangeDiscovery(IPAddress.Parse("127.0.0.1"), IPAddress.Parse("127.0.0.5")));
            var found = await Task.WhenAll(probed.Where(d => d != null).Select(d => Find(vm, d.IPv4)));

            Assert.Equal(5, found.Length);
            Assert.Null(found.Single(d => d == null || d.IPv4 == "127.0.0.1"));
            Assert.Equal(new[] { "ETX8-SSA-277", "MGT500E", "MGT500", "MGT100" }, found.Where(d => d != null).OrderBy(d => d.IPv4).Select(d => d.DeviceType));
            Assert.Equal(new[] { "02:00:00:00:00:04", "02:00:00:00:00:05" }, found.Where(d => d?.IsOlimex == false).Select(d => d.MacAddress).OrderBy(m => m));
            // The four devices Find returned end up in the view model's list.
            Assert.Equal(4, vm.Devices.Count);

            // 127.0.0.254 is unreachable in the test namespace, so it answers no ping.
            var pinged = await Task.WhenAll(Discoverer.IPRangeDiscovery(IPAddress.Parse("127.0.0.253"), IPAddress.Parse("127.0.0.254")));
            Assert.Equal(new[] { "127.0.0.253", null }, pinged.Select(d => d?.IPv4));
        }

        [Fact]
        public async Task Firmware_query_reads_versions_and_transmitters()
        {
            var vm = new MainViewModel();
            // With no devices, QueryFirmwareInfo is Task.WhenAll over an empty list, which is
            // already complete.
            Assert.True(vm.QueryFirmwareInfo().IsCompleted);
            vm.Devices.Add(await Find(vm, "127.0.0.2"));
            vm.Devices.Add(await Find(vm, "127.0.0.3"));
            var raised = new List<string>();
            vm.Devices[0].PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            Properties.Settings.Default.authUsername = Username;
            // With a wrong password the login is refused, and each device shows "-" as its
            // firmware version.
            Properties.Settings.Default.authPassword = "wrong";
            await vm.QueryFirmwareInfo();
            Assert.All(vm.Devices, d => Assert.Equal("-", d.FirmwareVersion));

            Properties.Settings.Default.authPassword = Password;
            await vm.QueryFirmwareInfo();
            // "2.4.1" is the firmware version that each simulated device reports unless a test
            // changes it.
            Assert.All(vm.Devices, d => Assert.Equal("2.4.1", d.FirmwareVersion));
            Assert.Equal(new[] { "0 1.3.0 B 3", "1 1.3.1 C 3" },
                         vm.Devices[1].FirmwareInfo.TxInfos.Select(t => $"{t.TxIndex} {t.FirmwareVersion} {t.HardwareVersion} {t.CompatabilityVersion}"));
            Assert.Contains("FirmwareInfo", raised);
        }

        [Fact]
        public async Task Software_update_is_polled_to_finished()
        {
            var vm = new MainViewModel();
            var device = await Find(vm, "127.0.0.2");
            var shown = new List<string>();
            // Records the SoftwareProgress text at each property change of the device, so the
            // sequence of shown states can be compared.
            device.PropertyChanged += (s, e) => shown.Add(device.SoftwareProgress);

            var (sent, client) = await Update.SoftwareUpdate(device, Username, Password, Encoding.UTF8.GetBytes("package"), "app_1.9.deb");
            Assert.True(sent);
            Assert.Equal("app_1.9.deb", standIn.All[0].UploadFileName);

            // Polls at least once, then again while the update is active, with at most ten polls
            // so that a stuck update cannot loop forever.
            for (int i = 0; i < 10 && (i == 0 || device.IsSoftwareUpdateActive); i++)
            {
                Assert.True(await device.PollSoftwareUpdate(client));
            }
            // Each poll moves the device's progress on by 25: 25, 50 and 75 are in progress, then
            // 100 reports IDLE, which the tool shows as "Finished".
            Assert.Equal(new[] { "25%", "50%", "75%", "Finished" }, shown);
        }

        [Fact]
        public async Task Firmware_update_sends_components_and_is_polled_to_finished()
        {
            var vm = new MainViewModel();
            var device = await Find(vm, "127.0.0.3");

            // The components select the main unit, transmitters 1 and 3 and item 2, and they reach
            // the device as the JSON form checked below.
            var (sent, client) = await Update.FirmwareUpdate(device, Username, Password, new byte[] { 1, 2 }, "fw.zip", new Update.FirmwareComponent(true, new[] { 1, 3 }, new[] { 2 }));
            Assert.True(sent);
            Assert.Equal("{\"mgt\":true,\"tx\":[1,3],\"mcs\":[2]}", standIn.All[1].UpdateComponents);

            // Same polling as the software test. The firmware route goes 25, 50, 75 and then
            // COMPLETE at 100.
            for (int i = 0; i < 10 && (i == 0 || device.IsFirmwareUpdateActive); i++)
            {
                Assert.True(await device.PollFirmwareUpdate(client));
            }
            Assert.Equal("Finished", device.FirmwareProgress);
        }

        [Fact]
        public async Task Lighting_limits_reach_all_eight_slots()
        {
            var device = await Find(new MainViewModel(), "127.0.0.2");

            Assert.True(await Update.LightingUpdate(device, Username, Password, 1050, 1200));

            // One lighting update must write all eight slots, 1 to 8.
            Assert.Equal(Enumerable.Range(1, 8), standIn.All[0].SlotLimits.Keys.OrderBy(k => k));
            // Each slot receives both limits as strings, with outputMode 0.
            Assert.All(standIn.All[0].SlotLimits.Values, v => Assert.Equal("{\"nominalLimit\":\"1050\",\"maxLimit\":\"1200\",\"outputMode\":0}", v));
        }

        [Fact]
        public async Task Output_control_takes_each_kind_of_device()
        {
            var vm = new MainViewModel();

            Assert.True(await Update.OutputUpdate(await Find(vm, "127.0.0.2"), Username, Password, new[] { 1, 2 }, 50, true));
            Assert.True(await Update.OutputUpdate(await Find(vm, "127.0.0.3"), Username, Password, new[] { 3, 4 }, 7, false));
            Assert.True(await Update.OutputUpdate(await Find(vm, "127.0.0.4"), Username, Password, new[] { 2 }, 0, false));

            // The devices store values other than the ones passed: 50 with true is checked as 128,
            // and 7 with false as 1.
            Assert.Equal(128, standIn.All[0].Outputs[1]);
            Assert.Equal(128, standIn.All[0].Outputs[2]);
            Assert.Equal(1, standIn.All[1].Outputs[3]);
            Assert.Equal(1, standIn.All[1].Outputs[4]);
            // Last() is used because the shared device keeps serial commands from earlier tests.
            Assert.Equal("256>2/TXC/0/0", standIn.All[2].SerialCommands.Last());
        }

        [Fact]
        public async Task Network_is_set_static_then_dhcp()
        {
            var device = await Find(new MainViewModel(), "127.0.0.3");

            // The address, mask, gateway and DNS all come from the 192.0.2.x test range; the
            // device must store them with type Static.
            Assert.True(await Update.NetworkUpdateStatic(device, Username, Password, "192.0.2.10", "255.255.255.0", "192.0.2.1", "192.0.2.53"));
            Assert.Equal("Static 192.0.2.10 255.255.255.0 192.0.2.1 192.0.2.53",
                         string.Join(" ", new[] { "type", "address", "subnetMask", "gateway", "dns" }.Select(k => (string)standIn.All[1].Network[k])));

            // Switching to DHCP returns success with an empty message and overwrites the stored
            // network settings.
            Assert.Equal((true, ""), await Update.NetworkUpdateDHCP(device, Username, Password, ""));
            Assert.Equal("DHCP", (string)standIn.All[1].Network["type"]);
        }

        [Fact]
        public async Task Channel_label_is_stored()
        {
            var device = await Find(new MainViewModel(), "127.0.0.2");

            Assert.True(await Update.LabelUpdate(device, Username, Password, 3, "Stage left"));

            // The label is stored under channel 3 on the device at 127.0.0.2.
            Assert.Equal("Stage left", standIn.All[0].ChannelNames[3]);
        }

        [Fact]
        public async Task Hostname_change_shows_in_the_info()
        {
            var vm = new MainViewModel();

            Assert.True(await Update.HostnameUpdate(await Find(vm, "127.0.0.3"), Username, Password, "booth-7"));

            // A second Find reads the device's info again, so it must show the hostname that the
            // update set.
            Assert.Equal("booth-7", (await Find(vm, "127.0.0.3")).Hostname);
        }
    }
}
