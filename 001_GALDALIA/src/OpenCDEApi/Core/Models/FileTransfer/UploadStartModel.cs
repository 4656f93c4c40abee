using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using GALDALIA.OpenCDEApi.Core.Models;

namespace GALDALIA.OpenCDEApi.Core.Models.FileTransfer
{
    /// <summary> Represents an upload start model. </summary>
    public class UploadStartModel : UploadFileModel
    {
        /// <summary>
        /// Size of the file which will be uploaded.
        /// </summary>
        [JsonPropertyName("size_in_bytes")]
        [Required]
        public long SizeInBytes { get; set; }

        /// <summary>
        /// Id of the folder where the document will be uploaded.
        /// It is necessary to know the name of the destination folder to allow an update done by other user with permission
        /// variation.
        /// </summary>
        [JsonPropertyName("folder_id")]
        [Required]
        public string FolderId { get; set; }
    }
}
