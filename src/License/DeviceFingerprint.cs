using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Talrivo.Desktop.License {
    /// <summary>Bu Windows kurulumunun kalıcı kimliği: MachineGuid'in SHA-256 özeti (hex).</summary>
    public static class DeviceFingerprint {
        private static readonly Lazy<string> Lazy = new Lazy<string>(Compute);

        public static string Value => Lazy.Value;

        private static string Compute() {
            // MachineGuid is written once when Windows is installed and survives reboots and renames;
            // where there is no registry, the machine name stands in.
            string id = (OperatingSystem.IsWindows()
                    ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
                    : null)
                ?? Environment.MachineName;
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("talrivo:" + id));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
    }
}
