using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary> The selected document(s). </summary>
    public class SelectedDocuments
    {
        /// <summary>
        /// If the requester provided a server context in the selection request then the same value will be returned back by this field.
        /// </summary>
        [JsonPropertyName("server_context")]
        public string ServerContext { get; set; }

        /// <summary>
        /// 	List of documents selected by the user.
        /// </summary>
        [Required]
        [JsonPropertyName("documents")]
        public List<DocumentVersion> DocumentVersions { get; set; }
    }
}
