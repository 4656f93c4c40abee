using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary>
    /// Name and value pair of an HTTP header.
    /// </summary>
    public class Value
    {
        /// <summary>
        /// Name of the header.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// Value of the header.
        /// </summary>
        [JsonPropertyName("value")]
        public string ValueString { get; set; }
    }
}
