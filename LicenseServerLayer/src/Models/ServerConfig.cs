/*
 * Contents of Server.json, read case-insensitively; Server is the base address for requests.
 */
namespace LicenseServerLayer.Models
{
	public class ServerConfig
	{
		public string Server { get; set; } = "";
	}
}
