using NetFwTypeLib;
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Principal;

namespace BraviLin.Utils { 
    /// <summary>
    /// Checks whether discovery traffic can reach this program and, when no rule with the name that
    /// AddFirewallRule gives exists, tries to add one. True means discovery can go ahead or an add
    /// was attempted; false means the check was denied or a named rule exists yet the port is
    /// still not open.
    /// </summary>
    public static class Firewall {
        public static bool CheckFirewall(int port) {
            try {
                INetFwMgr manager = (INetFwMgr)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwMgr"));
                // Asks about UDP over IPv4 for this assembly's executable path. Both out values
                // come back as boxed booleans, so the casts below depend on that.
                manager.IsPortAllowed(Assembly.GetExecutingAssembly().Location, NET_FW_IP_VERSION_.NET_FW_IP_VERSION_V4, port, null, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP, out object allowed, out object restricted);
                if ((bool)allowed && !(bool)restricted) {
                    return true;
                }

                INetFwPolicy2 policy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                // Matches by exact rule name only; port, direction and enabled state of that rule
                // are not looked at.
                var firewallRules = from rule in ((IEnumerable)policy.Rules).OfType<INetFwRule>()
                                    where rule.Name == $"Inbound UDP on Port {port}"
                                    select rule;
                if (firewallRules.FirstOrDefault() == null) {
                    // The add result is ignored, so true is returned even when the elevated netsh
                    // run fails or is declined.
                    AddFirewallRule(port);
                    return true;
                }

                // With the rule in place, the port is asked about again for any program.
                manager.IsPortAllowed(null, NET_FW_IP_VERSION_.NET_FW_IP_VERSION_V4, port, null, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP, out allowed, out restricted);

                return (bool)allowed && !(bool)restricted;
            } catch(Exception e) {
                // Access denied while reading the firewall settings.
                if(e.HResult == -2147024891) {
                    // HResult -2147024891 is E_ACCESSDENIED (0x80070005); every other failure
                    // falls through and lets discovery proceed.
                    return false;
                }

                return true;
            }     
        }

        /// <summary>
        /// Runs netsh elevated through the shell's "runas" verb, which needs UseShellExecute set to
        /// true and shows a UAC prompt. Blocks until netsh exits and reports success only for exit
        /// code 0.
        /// </summary>
        public static bool AddFirewallRule(int port) {
            ProcessStartInfo startInfo = new ProcessStartInfo {
                FileName = "Netsh.exe",
                UseShellExecute = true,
                Verb = "runas",
                Arguments = $"advfirewall firewall add rule name=\"Inbound UDP on Port {port}\" localport={port} protocol=udp dir=in enable=yes action=allow profile=Any"
            };

            // A declined UAC prompt surfaces as an exception from Process.Start, which propagates
            // to the caller.
            using Process process = Process.Start(startInfo);
            if(process != null) {
                process.WaitForExit();
                return process.ExitCode == 0;
            }

            return false;
        }

        public static bool IsAdministrator() {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            // Checks membership of the current token; under UAC an unelevated admin session
            // reports false.
            return identity != null && new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
