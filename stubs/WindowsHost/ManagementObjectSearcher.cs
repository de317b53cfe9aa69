// Stand-in for WMI's System.Management, compiled into the program only when it is not built on
// Windows: Mono implements no WMI (ManagementObjectSearcher.Get throws NotImplementedException).
// The Plug and Play entities are the lines "DeviceID|Caption" of the text file named by the
// environment variable PNP_ENTITY_LIST, else pnp-entities.txt in the temp folder; a missing file
// is an empty list. Only "SELECT * FROM Win32_PnPEntity" is ever asked, so the query is not parsed.
// The searcher and its objects hold no handles here, so Dispose has nothing to release.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string scope, string queryString)
        {
        }

        public List<ManagementObject> Get()
        {
            string sListFile = Environment.GetEnvironmentVariable("PNP_ENTITY_LIST");
            if (String.IsNullOrEmpty(sListFile))
                sListFile = Path.Combine(Path.GetTempPath(), "pnp-entities.txt");

            List<ManagementObject> entities = new List<ManagementObject>();
            if (!File.Exists(sListFile))
                return entities;
            foreach (string sLine in File.ReadAllLines(sListFile))
            {
                int iBar = sLine.IndexOf('|');
                if (iBar >= 0)
                    entities.Add(new ManagementObject(sLine.Substring(0, iBar), sLine.Substring(iBar + 1)));
            }
            return entities;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        private readonly string deviceId;
        private readonly string caption;

        public ManagementObject(string deviceId, string caption)
        {
            this.deviceId = deviceId;
            this.caption = caption;
        }

        // Name is the Caption, as on Windows.
        public object this[string propertyName]
        {
            get
            {
                switch (propertyName)
                {
                    case "DeviceID": return deviceId;
                    case "Caption":
                    case "Name": return caption;
                    default: return null;
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
