using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary>
    /// Callback class with required properties
    /// </summary>
    public class CallbackLink
    {
        /// <summary>
        /// URL which the interface should call after completion of the activity. 
        /// </summary>
        [Required]
        [JsonPropertyName("url")]
        public string Url { get; set; }

        /// <summary>
        /// Time (in seconds) the requester should wait for callback URL to be called back 
        /// by the responder, otherwise it should be considered timed out.
        /// </summary>
        [Required]
        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }
    }
}
