using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary> POST request to upload documents. </summary>
    public class UploadDocumentsReqModel
    {
        /// <summary>
        /// Object with the callback URL to be used after successful upload.
        /// </summary>
        [Required] [JsonPropertyName("callback")]
        public CallbackLink Callback { get; set; }

        /// <summary>
        /// An optional upload context echoed back by the responder when calling back. The maximum length of the context string is 100 characters.
        /// </summary>
        [JsonPropertyName("upload_context")]
        public string UploadContext { get; set; }

        /// <summary>
        /// Server context to be echoed back when initiating the callback (if specified in the request).
        /// </summary>
        [JsonPropertyName("server_context")]
        public string ServerContext { get; set; }

        /// <summary>
        /// A list of files to be created or updated.
        /// </summary>
        [JsonPropertyName("files")]
        public List<UploadFileModel> Files { get; set; }
    }
}
