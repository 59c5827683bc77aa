using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace ValheimMMO.Server.Identity
{
    /// <summary>
    /// What a server licence is bound to: hashes of this machine's id, host name and network
    /// cards, written "vmmo1-{id}-{host}-{mac}" (each part 24 hex characters, or "none" when the
    /// machine has no such thing to read).
    /// </summary>
    public sealed class MachineFingerprint
    {
        public const string Prefix = "vmmo1";
        private const int PartLength = 24;

        public string Id { get; private set; }
        public string Host { get; private set; }
        public string Mac { get; private set; }

        public MachineFingerprint(string id, string host, string mac)
        {
            Id = id ?? "none";
            Host = host ?? "none";
            Mac = mac ?? "none";
        }

        public override string ToString() => Prefix + "-" + Id + "-" + Host + "-" + Mac;

        /// <summary>
        /// A fingerprint from its text form; null when the text is not one.
        /// </summary>
        public static MachineFingerprint Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            var parts = text.Trim().ToLowerInvariant().Split('-');
            if (parts.Length != 4 || parts[0] != Prefix)
            {
                return null;
            }
            for (int i = 1; i < 4; i++)
            {
                if (!GoodPart(parts[i]))
                {
                    return null;
                }
            }
            return new MachineFingerprint(parts[1], parts[2], parts[3]);
        }

        private static bool GoodPart(string part)
        {
            return part == "none" || (part.Length == PartLength && part.All(Uri.IsHexDigit));
        }

        /// <summary>This machine's fingerprint.</summary>
        public static MachineFingerprint OfThisMachine()
        {
            return new MachineFingerprint(
                Hash("machine", MachineId()),
                Hash("host", HostName()),
                Hash("mac", MacAddresses()));
        }

        private static string Hash(string what, string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "none";
            }
            return RealmCrypto.Sha256Hex(Prefix + " " + what + " " + raw.Trim()).Substring(0, PartLength);
        }

        /// <summary>
        /// The operating system's id for this installation: /etc/machine-id (or the D-Bus copy) on
        /// Linux, MachineGuid in the registry on Windows. Null when neither can be read.
        /// </summary>
        private static string MachineId()
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return WindowsMachineGuid();
                }
                foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(path))
                    {
                        var id = File.ReadAllText(path).Trim().ToLowerInvariant();
                        if (id.Length > 0)
                        {
                            return id;
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
            return null;
        }

        private static string WindowsMachineGuid()
        {
            try
            {
#pragma warning disable CA1416
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    return (key?.GetValue("MachineGuid") as string)?.Trim().ToLowerInvariant();
                }
#pragma warning restore CA1416
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string HostName()
        {
            try
            {
                return Environment.MachineName?.Trim().ToLowerInvariant();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// The hardware addresses of the physical network cards, sorted, so the order the system
        /// lists them in doesn't matter. Loopback and tunnels are left out.
        /// </summary>
        private static string MacAddresses()
        {
            try
            {
                var macs = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Select(n => n.GetPhysicalAddress().ToString().ToLowerInvariant())
                    .Where(m => m.Length > 0 && m.Any(c => c != '0'))
                    .Distinct()
                    .OrderBy(m => m, StringComparer.Ordinal)
                    .ToArray();
                return macs.Length == 0 ? null : string.Join(",", macs);
            }
            catch (Exception e) when (e is NetworkInformationException || e is PlatformNotSupportedException)
            {
                return null;
            }
        }
    }
}
