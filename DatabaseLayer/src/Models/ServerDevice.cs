/*
 * Describes a device entry exchanged as JSON. Each mapped property carries the same snake_case
 * name for both Newtonsoft.Json and System.Text.Json, so either serializer reads and writes the
 * same keys.
 */
using System;

namespace DatabaseLayer.Models
{
    public class ServerDevice
    {
        [Newtonsoft.Json.JsonProperty("device_id")]
        [System.Text.Json.Serialization.JsonPropertyName("device_id")]
        public int ID { get; set; }
        /// <summary>
        /// With no name attribute, both serializers use OldID as the key.
        /// </summary>
        public int OldID { get; set; }
        [Newtonsoft.Json.JsonProperty("name")]
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; } = "";
        [Newtonsoft.Json.JsonProperty("class")]
        [System.Text.Json.Serialization.JsonPropertyName("class")]
        public string Class { get; set; } = "";
        [Newtonsoft.Json.JsonProperty("count")]
        [System.Text.Json.Serialization.JsonPropertyName("count")]
        public int Count { get; set; }
        [Newtonsoft.Json.JsonProperty("minimum_version")]
        [System.Text.Json.Serialization.JsonPropertyName("minimum_version")]
        public string Version { get; set; } = "";
    }
}
