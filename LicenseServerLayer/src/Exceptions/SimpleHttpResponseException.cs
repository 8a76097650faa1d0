/*
 * Exception for a failed HTTP call that keeps the status code and the parsed error body, so
 * callers can inspect both beyond the plain message text.
 */
using System;
using System.Net;
using LicenseServerLayer.Models.Responses;

namespace LicenseServerLayer.Exceptions
{
	public class SimpleHttpResponseException : Exception
	{
		public HttpStatusCode StatusCode { get; private set; }

		public ErrorResponse FullMessage { get; private set; }

		public SimpleHttpResponseException(HttpStatusCode statusCode, ErrorResponse content) : base(content.Message)
		{
			StatusCode = statusCode;
			FullMessage = content;
		}

		/// <summary>
		/// Copies another instance's status code and error body into a new exception carrying the
		/// same message.
		/// </summary>
		public SimpleHttpResponseException(SimpleHttpResponseException ex) : base(ex.Message)
		{
			this.StatusCode = ex.StatusCode;
			FullMessage = ex.FullMessage;
		}
	}
}
