/*
 * Turns a non-success HTTP response into a SimpleHttpResponseException. The body is read
 * synchronously and parsed as an ErrorResponse, with a fallback message when parsing yields
 * nothing.
 */
using System.Net.Http;
using LicenseServerLayer.Models.Responses;
using LicenseServerLayer.Exceptions;
using Newtonsoft.Json;

namespace LicenseServerLayer.Extensions
{
	public static class HttpResponseMessageExtensions
	{
		public static void EnsureIsSuccessStatusCode(this HttpResponseMessage response)
		{
			if (response.IsSuccessStatusCode)
				return;

			var errorResponse = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

			response.Content?.Dispose();

			var error = new ErrorResponse();
			// A body that is not valid JSON is swallowed here, leaving the default ErrorResponse
			// with its placeholder message.
			try
			{
				error = JsonConvert.DeserializeObject<ErrorResponse>(errorResponse);
			}
			catch
			{

			}

			// A body of the JSON literal null deserializes to null, so it gets a generic message
			// instead.
			if (error == null)
			{
				error = new ErrorResponse()
				{
					Message = "Unknown Error"
				};
			}

			throw new SimpleHttpResponseException(response.StatusCode, error);
		}
	}
}
