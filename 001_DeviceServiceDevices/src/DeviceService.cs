/*
 * Keeps a lock-guarded list of devices and calls Start or Stop on each one. It also answers host
 * queries for the kiosk: MAC and IPv4 addresses come from the up, non-loopback network interfaces,
 * and other values come from shell output through ShellHelper.Bash. The Start and Stop calls run
 * inside the list lock, so a slow device stop delays AddDevice and GetDevice on other threads.
 * Network queries catch their own failures and fall back to fixed text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DeviceService.Devices;

namespace DeviceService
{
    /// <summary>
    /// Holds the registered devices; starting and stopping opens and closes their ports.
    /// </summary>
    public class DeviceService : iDeviceService
    {
        private const string UNAVAILABLE = "Unavailable";

        /// <summary>
        /// Only touched under its own lock. GetDevice returns the first registered device of the
        /// requested type, so a later one of the same type is not returned.
        /// </summary>
        private readonly List<iDevice> devices = new List<iDevice>();

        public void AddDevice(iDevice device)
        {
            lock (devices)
                devices.Add(device);
        }

        public T GetDevice<T>() where T : iDevice
        {
            lock (devices)
                return devices.OfType<T>().FirstOrDefault();
        }

        public void StartAll()
        {
            lock (devices)
                devices.ForEach(d => d.Start());
        }

        public void StopAll()
        {
            lock (devices)
                devices.ForEach(d => d.Stop());
        }

        public string GetMacAddress()
        {
            try
            {
                // The first up interface with a hardware address wins. Its bytes print as two
                // upper-case hex digits joined by colons, e.g. 00:1A:2B:3C:4D:5E.
                var nic = UpInterfaces().FirstOrDefault(n => n.GetPhysicalAddress().GetAddressBytes().Length > 0);
                if (nic != null)
                    return string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
            }
            catch (Exception)
            {
            }
            return "UNKNOWN";
        }

        public Task<string> GetIPAddress(bool wan)
        {
            return Task.Run(() =>
            {
                try
                {
                    // IPv4 only, loopback excluded, in interface enumeration order; with wan false
                    // the first of these is returned.
                    var addresses = UpInterfaces()
                        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                        .Select(a => a.Address)
                        .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                        .ToList();

                    // The public address is only known when an interface holds one itself.
                    var address = wan ? addresses.FirstOrDefault(a => !IsPrivate(a)) : addresses.FirstOrDefault();
                    return address?.ToString() ?? UNAVAILABLE;
                }
                catch (Exception)
                {
                    return UNAVAILABLE;
                }
            });
        }

        public string GetTeamViewerId()
        {
            // Keeps only the trailing digits of the ID line; empty output, including a failed
            // shell run, shows as N/A.
            var id = ShellHelper.Bash("teamviewer info 2>/dev/null | grep -i 'TeamViewer ID' | grep -o '[0-9]\\+$'").Trim();
            return string.IsNullOrEmpty(id) ? "N/A" : id;
        }

        public string GetRuntimeVersion()
        {
            return RuntimeInformation.FrameworkDescription;
        }

        public string GetFreeMemory(bool numberOnly)
        {
            // Fourth field of the Mem line of free -m, in MB. The <( ) process substitution needs
            // bash, which ShellHelper.Bash runs.
            var free = ShellHelper.Bash("awk '/^Mem/ {print $4}' <(free -m)").Trim();
            return numberOnly ? free : free + " MB";
        }

        private static IEnumerable<NetworkInterface> UpInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        }

        private static bool IsPrivate(IPAddress address)
        {
            var b = address.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254) || (b[0] == 100 && b[1] >= 64 && b[1] <= 127);
        }
    }
}
