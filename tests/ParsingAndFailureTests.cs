using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using BraviLin.Models;
using BraviLin.Utils;
using BraviLin.ViewModels;
using DeviceStandIn;
using Newtonsoft.Json;
using Xunit;
using static BraviLin.Tests.StandInDevices;

namespace BraviLin.Tests
{
    /// <summary>
    /// The parsing rules and failure paths that the operations rest on.
    /// </summary>
    [Collection("devices")]
    public class ParsingAndFailureTests
    {
        /// <summary>
        /// Exposes the discoverer's protected ParseResponse to the tests; the base is built with
        /// null because these tests only parse text.
        /// </summary>
        private class OlimexParser : OlimexDiscoverer
        {
            public OlimexParser() : base(null) { }
            public Device Parse(string json) => ParseResponse(json);
        }

        private class XpicoParser : XpicoDiscoverer
        {
            public XpicoParser() : base(null) { }
            public Device Parse(string json) => ParseResponse(json);
        }

        [Fact]
        public void Olimex_parser_types_by_serial_prefix_and_formats_uptime()
        {
            var parser = new OlimexParser();

            // The serial prefix picks the device type, so "1122…" yields the lighting model.
            var lighting = parser.Parse("{\"serialNumber\":\"1122000005\",\"uptime\":90061}");
            Assert.Equal("ETX8-DW-CEA", lighting.DeviceType);
            Assert.True(lighting.IsOlimex && lighting.IsLighting);
            Assert.Equal(90061, lighting.UptimeSeconds);
            // 90061 seconds is 86400 + 3600 + 60 + 1, which formats as one day, one hour, one
            // minute and one second.
            Assert.Equal("1d 01:01:01", lighting.Uptime);

            var server = parser.Parse("{\"serialNumber\":\"1111000001\",\"uptime\":0}");
            Assert.Equal("Control Server", server.DeviceType);
            // A "1111" serial is typed as a control server, which is not counted as Olimex.
            Assert.False(server.IsOlimex);

            // An explicit deviceType in the reply takes precedence over the serial prefix.
            Assert.Equal("custom", parser.Parse("{\"serialNumber\":\"4242\",\"deviceType\":\"custom\",\"uptime\":5}").DeviceType);
            // A missing serialNumber becomes an empty string, while a JSON null reply throws.
            Assert.Equal("", parser.Parse("{\"uptime\":5}").SerialNumber);
            Assert.Throws<NoNullAllowedException>(() => parser.Parse("null"));
        }

        [Fact]
        public void Xpico_parser_reads_both_layouts()
        {
            var parser = new XpicoParser();
            const string mgt = "\"serialNo\":\"77\",\"gatewayVer\":\"v3.1\",\"fwVer\":\"1.0\"";

            var mgt500 = parser.Parse("{\"devtype\":\"57\",\"macAddress\":\"AA:BB\",\"mgt\":{" + mgt + ",\"name\":\"a\",\"uptime\":\"2d 03:04:05\"}}");
            // Devtype 57 keeps name and uptime inside "mgt". 2d 03:04:05 is 172800 + 10800 + 240 +
            // 5 = 183845 seconds, the MAC is lowercased, and the tag drops the leading "v" of
            // gatewayVer.
            Assert.Equal("MGT500 a aa:bb 183845 3.1", $"{mgt500.DeviceType} {mgt500.Hostname} {mgt500.MacAddress} {mgt500.UptimeSeconds} {mgt500.Tag}");

            // Devtype 9 keeps name, uptime and macaddr at the top level.
            var mgt100 = parser.Parse("{\"devtype\":\"9\",\"macaddr\":\"CC:DD\",\"name\":\"b\",\"uptime\":\"0d 00:01:00\",\"mgt\":{" + mgt + "}}");
            Assert.Equal("MGT100 b cc:dd 60", $"{mgt100.DeviceType} {mgt100.Hostname} {mgt100.MacAddress} {mgt100.UptimeSeconds}");

            // A reply with no devtype throws.
            Assert.Throws<NoNullAllowedException>(() => parser.Parse("{\"mgt\":{}}"));
            // An uptime without the "Nd hh:mm:ss" form throws FormatException.
            Assert.Throws<FormatException>(() => parser.Parse("{\"devtype\":\"9\",\"macaddr\":\"x\",\"name\":\"b\",\"uptime\":\"60\",\"mgt\":{" + mgt + "}}"));
        }

        [Fact]
        public void Range_bounds()
        {
            // Both ends of the range are inclusive: one address gives one entry, and .250 to .255
            // gives six.
            Assert.Single(Discoverer.IPRangeDiscovery(IPAddress.Parse("127.0.1.7"), IPAddress.Parse("127.0.1.7")));
            Assert.Equal(6, Discoverer.IPRangeDiscovery(IPAddress.Parse("127.0.1.250"), IPAddress.Parse("127.0.1.255")).Count);
            // A start above the end gives an empty list, while a range crossing the third octet
            // throws.
            Assert.Empty(Discoverer.IPRangeDiscovery(IPAddress.Parse("127.0.1.9"), IPAddress.Parse("127.0.1.8")));
            Assert.Throws<ArgumentOutOfRangeException>(() => Discoverer.IPRangeDiscovery(IPAddress.Parse("127.0.1.200"), IPAddress.Parse("127.0.2.10")));
        }

        [Fact]
        public async Task Rejected_login_fails_every_update()
        {
            var vm = new MainViewModel();
            var olimex = await Find(vm, "127.0.0.2");
            var mgt500 = await Find(vm, "127.0.0.4");
            const string wrong = "wrong";

            // Operations that return a tuple report success in Item1; every one must be false when
            // the password is refused.
            Assert.False((await Update.SoftwareUpdate(olimex, Username, wrong, new byte[1], "a.deb")).Item1);
            Assert.False((await Update.FirmwareUpdate(olimex, Username, wrong, new byte[1], "a.zip", new Update.FirmwareComponent(false, new int[0], new int[0]))).Item1);
            Assert.False(await Update.LightingUpdate(olimex, Username, wrong, 1, 2));
            Assert.False(await Update.OutputUpdate(mgt500, Username, wrong, new[] { 1 }, 1));
            Assert.False(await Update.NetworkUpdateStatic(olimex, Username, wrong, "192.0.2.10", "255.255.255.0", "192.0.2.1", "192.0.2.1"));
            Assert.False((await Update.NetworkUpdateDHCP(olimex, Username, wrong, "")).Item1);
            Assert.False(await Update.HostnameUpdate(olimex, Username, wrong, "x"));
            Assert.False(await Update.LabelUpdate(olimex, Username, wrong, 1, "x"));
        }

        [Fact]
        public async Task Quotes_and_backslashes_in_the_credentials_log_in()
        {
            // A quote and a backslash in the credentials must survive escaping for the login to
            // succeed.
            const string username = "ad\"min", password = "se\\cr\"et";
            var standIn = new SimulatedDevice(IPAddress.Parse("127.0.0.9"), false, "1066000009", username, password);
            try
            {
                Assert.True(await Update.HostnameUpdate(new Device(standIn.Address), username, password, "booth-9"));
                Assert.Equal("booth-9", standIn.Hostname);
            }
            finally
            {
                standIn.Stop();
            }
        }

        [Fact]
        public void A_value_type_command_can_be_asked_before_its_parameter_is_bound()
        {
            // An int-typed command asked with a null parameter must not throw and reports true.
            Assert.True(new RelayCommand<int>(_ => { }, i => i == 0).CanExecute(null));
        }

        [Fact]
        public async Task A_reply_that_is_not_json_fails_the_firmware_query()
        {
            var mgt500 = await Find(new MainViewModel(), "127.0.0.4");

            await Assert.ThrowsAnyAsync<JsonException>(() => mgt500.GetFirmwareVersion(Username, Password));
            // The failed query leaves FirmwareVersion at 2.4.1 instead of clearing it.
            Assert.Equal("2.4.1", mgt500.FirmwareVersion);
        }
    }
}
