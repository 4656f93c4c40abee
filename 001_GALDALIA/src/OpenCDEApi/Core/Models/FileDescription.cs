using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary>
    /// Description of the document version file.
    /// </summary>
    public class FileDescription
    {
        /// <summary>
        /// Name of the file.
        /// </summary>
        [Required]
        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// Size of the file in bytes.
        /// </summary>
        [Required]
        [JsonPropertyName("size_in_bytes")]
        public long SizeInBytes { get; set; }
    }
}
