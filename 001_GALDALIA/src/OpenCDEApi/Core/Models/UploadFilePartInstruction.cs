using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary>
    /// Instructions about uploading a part of the file.
    /// </summary>
    public class UploadFilePartInstruction:UploadFileLinkData
    {
        /// <summary>
        /// Optional Multipart/Form-Data request parameters to be used before and after the binary block.
        /// </summary>
        [JsonPropertyName("multipart_form_data")]
        public MultipartFormDataModel MultipartFormData { get; set; }
        /// <summary>
        /// The offset at which to begin uploading the block.
        /// </summary>
        [Required]
        [JsonPropertyName("content_range_start")]
        public long ContentRangeStart { get; set; }

        /// <summary>
        /// The offset at which to stop uploading (inclusive). 
        /// (Ie. the number of bytes uploaded so far = <b>content_range_end</b> + 1).
        /// </summary>
        [Required]
        [JsonPropertyName("content_range_end")]
        public long ContentRangeEnd { get; set; }
    }
}
