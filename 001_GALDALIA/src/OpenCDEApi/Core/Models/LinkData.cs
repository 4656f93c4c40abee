using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary> HATEOAS link to address of REST API resource for working with the document version. </summary>
    public class LinkData
    {
        /// <summary>
        /// URL to perform HTTP request to.
        /// </summary>
        [Required]
        [JsonPropertyName("url")]
        public string Url { get; set; }
    }
}
