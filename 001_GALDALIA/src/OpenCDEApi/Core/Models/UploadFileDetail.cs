using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary>
    /// UploadFile detail model object.
    /// </summary>
    public class UploadFileDetail
    {
        /// <summary>
        /// Size of the file that needs to be uploaded. This value also indicates the number of chunks that needs to be sent to the server.
        /// </summary>
        [Required] [JsonPropertyName("size_in_bytes")]
        public long SizeInBytes { get; set; }

        /// <summary>
        /// File ID that has been echoed back from the request.
        /// </summary>
        [Required]
        [JsonPropertyName("session_file_id")]
        public string SessionFileId { get; set; }
    }
}
