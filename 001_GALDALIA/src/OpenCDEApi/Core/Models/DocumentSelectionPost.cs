using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary> Request to create a new or to update existing Documents. </summary>
    public class DocumentSelectionPost
    {
        /// <summary>
        /// Object with the callback URL.
        /// </summary>
        [Required]
        [JsonPropertyName("callback")]
        public CallbackLink Callback { get; set; }

        /// <summary>
        /// Server context to be echoed back when initiating the callback (if specified in the request).
        /// </summary>
        [JsonPropertyName("server_context")]
        public string ServerContext { get; set; }

        /// <summary>
        /// Requester specified context to be echoed back when initiating the callback (if specified in the request).
        /// </summary>
        [JsonPropertyName("selection_context")]
        public string SelectionContext { get; set; }

        /// <summary>
        /// List of file extensions which the sender application accepts.Values accepted by the OpenCDE server are: 
        /// ".doc", ".dgn", ".dwf", ".dwfx", ".dwg", ".dxf", ".idm", ".ifc", ".idf", ".iges", ".igs", ".ipt", ".jpg", ".jpeg", ".nwd", ".nwc", ".pdf", ".png", ".ppt", ".rfa", ".rcp", ".stp", ".step", ".stl", ".tif", ".txt", ".vue", ".xls", ".xlsx", ".xml", "zip"
        /// </summary>
        [JsonPropertyName("supported_file_extensions")]
        public List<string> SupportedFileExtensions { get; set; }
    }
}
