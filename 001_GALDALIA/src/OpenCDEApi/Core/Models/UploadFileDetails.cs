using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary> UploadFile details model. Parent object that is used to hold list of the UploadFile.</summary>
    public class UploadFileDetails
    {
        /// <summary>
        /// List of model objects with UploadFile details entities.
        /// </summary>
        [Required]
        [JsonPropertyName("files")]
        public List<UploadFileDetail> Files { get; set; }
    }
}
