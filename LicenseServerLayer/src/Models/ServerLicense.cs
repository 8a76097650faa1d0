/*
 * License data as the server sends it. Each property carries both Newtonsoft and System.Text.Json
 * names, so either serializer maps the same snake_case keys. The service deserializes it with
 * Newtonsoft and converts it into the local License and device records.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using DatabaseLayer.Models;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace LicenseServerLayer.Models
{
	public class ServerLicense
	{
		[JsonProperty("name")]
		[JsonPropertyName("name")]
		public string Name { get; set; } = "";

		[JsonProperty("email")]
		[JsonPropertyName("email")]
		public string Email { get; set; } = "";

		/// <summary>
		/// Null when the key is absent or null.
		/// </summary>
		[JsonProperty("expiration_date")]
		[JsonPropertyName("expiration_date")]
		public DateOnly? ExpirationDate { get; set; }

		/// <summary>
		/// Newtonsoft throws during deserialization if this key is absent or null in a license
		/// object.
		/// </summary>
		[JsonProperty("lab_data_structure", Required = Required.Always)]
		[JsonPropertyName("lab_data_structure")]
		[Required(ErrorMessage = "Lab data structure is required")]
		public string LabDataStructure { get; set; }

		[JsonProperty("server_id")]
		[JsonPropertyName("server_id")]
		public string ServerID { get; set; } = "";

		[JsonProperty("key")]
		[JsonPropertyName("key")]
		public string Key { get; set; } = "";

		[JsonProperty("devices")]
		[JsonPropertyName("devices")]
		public List<ServerDevice> Devices { get; set; } = new List<ServerDevice>();
	}
}
