using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary> Represents a file to be uploaded. </summary>
    public class UploadFileModel
    {
        /// <summary>
        /// The name of the file to be uploaded. The file name may contain the file extension in case when the client sends full path.
        /// </summary>
        [JsonPropertyName("file_name")]
        [Required]
        public string FileName { get; set; }

        /// <summary>
        /// Client controlled file identifier (within upload context).
        /// </summary>
        [Required]
        [JsonPropertyName("session_file_id")]
        public string SessionFileId { get; set; }

        /// <summary>
        /// When updating a document, this field must contain the document ID that was available in the document description.
        /// </summary>
        [JsonPropertyName("document_id")]
        public string DocumentId { get; set; }
    }
}
