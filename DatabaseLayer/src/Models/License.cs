/*
 * Holds license data decoded from the encrypted LicenseInfo setting and caches it in a static
 * field. GetLicenseInfo decrypts and deserializes the setting, and GetCurrentLicense loads it once
 * and reuses it. SaveLicenseInfo writes an encrypted JSON copy back and clears the cache, so the
 * next read reloads it.
 */
using DatabaseLayer.Helpers;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace DatabaseLayer.Models
{
    public class License
    {
        /// <summary>
        /// Shared by all callers; a null result does not count as loaded, so GetCurrentLicense
        /// queries the database again on every call until a license decodes.
        /// </summary>
        static License? CurrentLicnse = null;

        /// <summary>
        /// Case-insensitive matching lets JSON keys such as serverid still bind to ServerID.
        /// </summary>
        private static readonly JsonSerializerOptions jsonSerializerOptions = new()
        {
            PropertyNameCaseInsensitive = true,

        };
        public string ServerID { get; set; } = "";
        public string? LicenseKey { get; set; }
        public DateOnly? ExpirationDate { get; set; }
        public List<SupportedDevice>? Devices { get; set; }
        public  string? MinimumAllowedVersion { get; set; }
        public bool IsServerKeyValid()
        {
            // An empty ServerID never matches; otherwise it must equal this machine's DeviceSerial
            // value exactly.
            if (ServerID == "")
                return false;
            if (ServerID != DeviceSerial.GetDeviceSerial())
                return false;
            return true;
        }
        public bool IsServerKeyExpired()
        {
          if (ExpirationDate is null)
              return true;
          
            if (DateTime.Compare(DateTime.Parse(ExpirationDate.ToString()), DateTime.Now.Date) < 0 )
                return false;
            return true;
        }
        public static License? GetCurrentLicense()
        {
            if (CurrentLicnse != null)
                return CurrentLicnse;
            CurrentLicnse = GetLicenseInfo();
            return CurrentLicnse;
        }
        public static int GetLicenseDeviceCount(int deviceID)
        {
            var device=GetCurrentLicense().Devices.Find(device => device.ID == deviceID);
            // A device type that is absent from the license allows zero analyzers.
            if (device == null)
                return 0;
            return device.Count;
        }
        public static License? GetLicenseInfo() {
            var setting = Setting.GetSettingsByName("LicenseInfo");
            try
            {
                var options = jsonSerializerOptions;
                License? license = JsonSerializer.Deserialize<License>(Encrypter.DecryptString("<LICENSE_ENCRYPTION_KEY>", setting.Value),options);
                return license;
            }
            catch (Exception ex) {
                // Any exception while decrypting or parsing yields null instead of propagating.
                return null;
            }
                
        }
        public static void SaveLicenseInfo(License license)
        {

            var setting = Setting.GetSettingsByName("LicenseInfo");
            var options = jsonSerializerOptions;
            setting.Value=Encrypter.EncryptString("<LICENSE_ENCRYPTION_KEY>",JsonSerializer.Serialize(license,options));
            Setting.SaveSettings(setting);
            CurrentLicnse = null;


        }
    }
}
