using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary> Represents the version of the OpenCDE API. </summary>
    public class Versions
    {
        /// <summary>
        /// The identifier of the API version.
        /// </summary>
        [Required]
        [JsonPropertyName("api_id")]
        public string ApiId { get; set; }

        /// <summary>
        /// BIM Collaboration Protocol version supported by the given API version.
        /// </summary>
        [Required]
        [JsonPropertyName("version_id")]
        public string VersionId { get; set; }

        /// <summary>
        /// Detailed BCP version supported by the given API version. In format: MAJOR.MINOR[rcCANDIDATE].
        /// </summary>
        [JsonPropertyName("detailed_version")]
        public string DetailedVersion { get; set; }

        /// <summary>
        /// Base URL of the API version.
        /// </summary>
        [JsonPropertyName("api_base_url")]
        public string ApiBaseUrl { get; set; }
    }
}
