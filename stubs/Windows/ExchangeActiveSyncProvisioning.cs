// Stands in for Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation (the
// device's identity) with this machine's: its machine id (or host name) as a stable Guid, the
// maker and model the firmware reports, and the operating system's description.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
    public sealed class EasClientDeviceInformation
    {
        public EasClientDeviceInformation()
        {
            string machineId = ReadFirstLine("/etc/machine-id");
            if (string.IsNullOrEmpty(machineId))
            {
                machineId = Environment.MachineName;
            }
            Id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(machineId)));
            SystemManufacturer = ReadFirstLine("/sys/class/dmi/id/sys_vendor");
            SystemProductName = ReadFirstLine("/sys/class/dmi/id/product_name");
            OperatingSystem = RuntimeInformation.OSDescription;
        }

        public Guid Id { get; private set; }

        public string SystemManufacturer { get; private set; }

        public string SystemProductName { get; private set; }

        public string OperatingSystem { get; private set; }

        private static string ReadFirstLine(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
