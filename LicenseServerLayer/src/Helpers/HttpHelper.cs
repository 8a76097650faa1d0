/*
 * Gives the library one shared IHttpClientFactory, built from its own small service collection
 * rather than the host's container.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Net.Http;

namespace LicenseServerLayer.Helpers
{
	public static class HttpHelper
	{
		/// <summary>
		/// Built once, on first use, under Lazy's default thread-safe mode.
		/// </summary>
		private static readonly Lazy<IHttpClientFactory> _httpClientFactory = new Lazy<IHttpClientFactory>(() =>
			new ServiceCollection()
				.AddHttpClient()
				.BuildServiceProvider()
				.GetRequiredService<IHttpClientFactory>());

		public static IHttpClientFactory HttpClientFactory => _httpClientFactory.Value;
	}
}
