using System.Collections.Generic;
using System.Management;

namespace DotNet.Utilities
{
    /// <summary>
    /// A Plug and Play device; Name is as Windows shows it, "USB Serial Device (COM5)".
    /// </summary>
    public class PnPEntityInfo
    {
        public string Name;
    }

    public static class EZUSB
    {
        /// <summary>
        /// Returns the Plug and Play devices whose DeviceID holds "VID_xxxx&amp;PID_xxxx", or null
        /// when there is none.
        /// </summary>
        public static PnPEntityInfo[] WhoUsbDevice(ushort vendorId, ushort productId)
        {
            string sIdPart = string.Format("VID_{0:X4}&PID_{1:X4}", vendorId, productId);
            List<PnPEntityInfo> devices = new List<PnPEntityInfo>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity"))
            foreach (ManagementObject queryObj in searcher.Get())
            using (queryObj)
            {
                if (queryObj["DeviceID"] != null && queryObj["DeviceID"].ToString().Contains(sIdPart))
                {
                    devices.Add(new PnPEntityInfo { Name = (string)queryObj["Name"] });
                }
            }
            return devices.Count > 0 ? devices.ToArray() : null;
        }
    }
}
