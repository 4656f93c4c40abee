using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary>
    /// UploadFileLinkData model object.
    /// </summary>
    public class UploadFileLinkData : LinkData
    {
        /// <summary>
        /// What HTTP method should be used to make upload request. Usually value POST or PUT.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [JsonPropertyName("http_method")]
        public string HttpMethod { get; set; }
        /// <summary>
        /// Name and value pairs of any additional HTTP headers that must be included when sending the request to upload part of the file.
        /// </summary>
        [JsonPropertyName("additional_headers")]
        public AdditionalHeaders AdditionalHeaders { get; set; }
        /// <summary>
        /// Allow API to append authentication headers.
        /// </summary>
        [JsonPropertyName("include_authorization")]
        public bool IncludeAuthorization { get; set; }
    }
    /// <summary>
    /// AdditionalHeaders model object
    /// </summary>
    public class AdditionalHeaders
    {
        /// <summary>
        /// List of string with values.
        /// </summary>
        [JsonPropertyName("values")]
        public System.Collections.Generic.List<Value> Values { get; set; }
    }
}
