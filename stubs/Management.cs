// Stand-in for System.Management off Windows: Windows' serial-port list (WMI Win32_SerialPort).
// It holds only what Device.FindDevice calls. The ports are read from ports.txt in the working
// directory, one a line, "COM5<TAB>CardBase USB to UART", in file order; no file, no ports.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string query) { }

        // ports.txt is closed within Get, so there is nothing left to release.
        public void Dispose() { }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection ports = new ManagementObjectCollection();
            FileStream file;
            try
            {
                // The list may be edited or deleted while it is read, as a port may come and go.
                file = new FileStream("ports.txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }
            catch (FileNotFoundException)
            {
                return ports;
            }
            using (StreamReader reader = new StreamReader(file))
            for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                string[] fields = line.Split('\t');
                ManagementBaseObject port = new ManagementBaseObject();
                port.Properties["DeviceID"] = fields[0];
                if (fields.Length > 1) port.Properties["Description"] = fields[1];
                ports.Add(port);
            }
            return ports;
        }
    }

    public class ManagementObjectCollection : List<ManagementBaseObject>, IDisposable
    {
        public void Dispose() { Clear(); }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return Properties[propertyName]; }
        }
    }
}
