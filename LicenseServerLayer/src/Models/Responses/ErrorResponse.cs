/*
 * Shape of a failed response body; each field keeps its default when the JSON omits it.
 */
namespace LicenseServerLayer.Models.Responses
{
	public class ErrorResponse
	{
		[Newtonsoft.Json.JsonProperty("message")]
		public string Message { get; set; } = "no response error message";
		[Newtonsoft.Json.JsonProperty("errors")]
		public string[] Errors { get; set; } = [];
	}
}
