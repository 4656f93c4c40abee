using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    ///  <summary>
    /// Instructions about uploading a single document.
    /// </summary>
    public class DocumentToUpload
    {
        public DocumentToUpload()
        {
            UploadFileParts = new List<UploadFilePartInstruction>();
        }

        /// <summary>
        /// Client specific file ID which was provided in request.
        /// </summary>
        [Required]
        [JsonPropertyName("session_file_id")]
        public string SessionFileId { get; set; }
        /// <summary>
        /// An array containing instructions, how to upload all parts of the file.
        /// </summary>
        [Required]
        [JsonPropertyName("upload_file_parts")]
        public List<UploadFilePartInstruction> UploadFileParts { get; set; }

        /// <summary>
        /// Upload completion link.
        /// </summary>
        [Required]
        [JsonPropertyName("upload_completion")]
        public LinkData UploadCompletion { get; set; }

        /// <summary>
        /// Upload cancellation link.
        /// </summary>
        [Required]
        [JsonPropertyName("upload_cancellation")]
        public LinkData UploadCancellation { get; set; }
    }
}
