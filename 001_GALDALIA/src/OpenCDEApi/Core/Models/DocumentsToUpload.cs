using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary> Documents binary upload instructions. </summary>
    public class DocumentsToUpload
    {
        /// <summary>
        /// Initializes an instance o Documents to upload
        /// </summary>
        public DocumentsToUpload()
        {
            Documents=new List<DocumentToUpload>();
        }
        
       

        /// <summary>
        /// Server context echoed back from the request.
        /// </summary>
        [JsonPropertyName("server_context")]
        public string ServerContext { get; set; }

        /// <summary>
        /// Upload context echoed back from the request.
        /// </summary>
        [JsonPropertyName("upload_context")]
        public string UploadContext { get; set; }


        /// <summary>
        /// Instructions about uploading a single document.
        /// </summary>
        [Required]
        [JsonPropertyName("documents_to_upload")]
        public List<DocumentToUpload> Documents { get; set; }
    }
}
