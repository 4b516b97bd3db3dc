// Stand-in devices for the tool, started from the command line: not a device's software.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace DeviceStandIn
{
    public static class Program
    {
        private const string USAGE = "usage: DeviceStandIn.exe KIND:ID:USERNAME:PASSWORD ...\n" +
            "  one device per argument, on 127.0.0.2 and up; KIND is olimex (ID: its serial number)\n" +
            "  or xpico (ID: its devtype, 57 for an MGT500)";

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine(USAGE);
                return;
            }
            List<SimulatedDevice> devices = Start(args);
            foreach (SimulatedDevice device in devices)
            {
                Console.WriteLine($"{device.Address} {(device.IsXpico ? "xpico devtype " + device.DevType : "olimex")} s/n {device.SerialNumber} {device.MacAddress} {device.Hostname}");
            }
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            devices.ForEach(d => d.Stop());
        }

        /// <summary>
        /// Starts one device per spec, the first on 127.0.0.2, the next on 127.0.0.3 and so on.
        /// </summary>
        public static List<SimulatedDevice> Start(IEnumerable<string> specs)
        {
            return specs.Select((spec, i) =>
            {
                string[] fields = spec.Split(new[] { ':' }, 4);
                if (fields.Length != 4 || (fields[0] != "olimex" && fields[0] != "xpico"))
                {
                    throw new ArgumentException($"'{spec}' is not KIND:ID:USERNAME:PASSWORD\n{USAGE}");
                }
                return new SimulatedDevice(new IPAddress(new byte[] { 127, 0, 0, (byte)(i + 2) }), fields[0] == "xpico", fields[1], fields[2], fields[3]);
            }).ToList();
        }
    }
}
