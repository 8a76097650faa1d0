/*
 * Success body of the license update call; License stays a blank ServerLicense if omitted.
 */
using DatabaseLayer.Models;
using Newtonsoft.Json;

namespace LicenseServerLayer.Models.Responses
{
	public class LicenseServerResponse
	{
		[JsonProperty("message")]
		public string Message { get; set; } = "";

		[JsonProperty("license")]
		public ServerLicense License { get; set; } = new ServerLicense();
	}
}
