/*
 * Asks the license server for a license and stores it locally. GetServerLicenceAsync posts this
 * device's serial and the key to the address from GetLicenseServer. It throws on a non-success
 * status. When the reply holds a license, SaveServerLicenseInfo writes its devices, the
 * LabDataStructure setting and the license record through the database models. Stored devices
 * missing from the new license are deleted.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DatabaseLayer.Helpers;
using DatabaseLayer.Models;
using LicenseServerLayer.Extensions;
using LicenseServerLayer.Helpers;
using LicenseServerLayer.Models;
using LicenseServerLayer.Models.Responses;
using Newtonsoft.Json;

namespace LicenseServerLayer;

public class LicenseServerService
{
	private static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions()
	{
		PropertyNameCaseInsensitive = true
	};

	public static void SaveServerLicenseInfo(ServerLicense license)
	{
		// Starts at 0.0 and ends as the highest version among the license's devices.
		var minimumVersion = new Version();

		// Object initializer assignments run in order, so Devices is fully built by ToList before
		// MinimumAllowedVersion reads minimumVersion.
		var NewLicense = new License()
		{
			ServerID = license.ServerID,
			ExpirationDate = license.ExpirationDate,
			LicenseKey = license.Key,
			Devices = license.Devices.Select(device =>
			{
				// Versions compare numerically by component, so for "1.2" and "1.10" the result is
				// 1.10.
				if (new Version(device.Version).CompareTo(minimumVersion) > 0)
				{
					minimumVersion = new Version(device.Version);
				}

				var newDevice = new SupportedDevice()
				{
					Class = device.Class,
					Count = device.Count,
					Name = device.Name,
					ID = device.ID
				};

				// Each device is saved while the list is being built, before the license itself is
				// saved.
				SupportedDevice.SaveDevice(newDevice);

				return newDevice;
			}).ToList(),
			MinimumAllowedVersion = minimumVersion.ToString()
		};

		// Removes every stored device whose ID is not in the new license, so the table matches the
		// server's list.
		SupportedDevice.GetAllDevices().ForEach(d =>
		{
			if (!NewLicense.Devices.Where(sd => sd.ID == d.ID).Any())
			{
				SupportedDevice.DeleteDevice(SupportedDevice.GetDeviceByID(d.ID));
			}
		});

		var dataStructure = Setting.GetSettingsByName("LabDataStructure");
		dataStructure.Value = license.LabDataStructure;

		Setting.SaveSettings(dataStructure);

		License.SaveLicenseInfo(NewLicense);
	}

	/// <summary>
	/// When Server.json is in the working directory the server address comes from it; otherwise
	/// the fixed service address is used.
	/// </summary>
	public static string GetLicenseServer()
	{
		if (File.Exists("Server.json"))
		{
			var config = System.Text.Json.JsonSerializer.Deserialize<ServerConfig>(File.ReadAllText("Server.json"), jsonSerializerOptions);
			if (config != null)
			{
				return config.Server;
			}
			// A Server.json holding the literal null gives an empty base address.
			return "";
		}

		return "https://licensing.example";
	}

	public static async Task<bool> GetServerLicenceAsync(string key)
	{
		var client = HttpHelper.HttpClientFactory.CreateClient();
		client.DefaultRequestHeaders.Accept.Clear();
		client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		var response = await client.PostAsJsonAsync(GetLicenseServer() + "/api/licenses/updateLicenseInfo", new
		{
			sourceId = DeviceSerial.GetDeviceSerial(),
			licenseKey = key
		});

		// A non-success status throws SimpleHttpResponseException here, so nothing is saved.
		response.EnsureIsSuccessStatusCode();

		// License is null only when the body sends "license": null; then false is returned and
		// nothing is stored.
		var license = JsonConvert.DeserializeObject<LicenseServerResponse>(await response.Content.ReadAsStringAsync()).License;

		if (license != null)
		{
			SaveServerLicenseInfo(license);
			return true;
		}
		return false;
	}
}
