using System.IO;

namespace DatabaseLayer.Helpers
{
    public class DeviceSerial
    {
        /// <summary>
        /// This machine's stable identifier, read from /etc/machine-id.
        /// </summary>
        public static string GetDeviceSerial()
        {
            return File.ReadAllText("/etc/machine-id").Trim();
        }
    }
}
