using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary> A dynamic client response model. </summary>
    public class DynamicClientRespModel
    {
        /// <summary>
        /// Client ID to be used by the third-party application.
        /// </summary>
        [JsonPropertyName("client_id")]
        public string ClientId { get; set; }

        /// <summary>
        /// Client secret to be used by the third-party application.
        /// </summary>
        [JsonPropertyName("client_secret")]
        public string ClientSecret { get; set; }
    }
}
