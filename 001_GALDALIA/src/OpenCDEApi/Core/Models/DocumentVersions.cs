using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary> A list of available document versions. </summary>
    public class DocumentVersions
    {
        /// <summary>
        /// List of the latest document versions.
        /// </summary>
        [JsonPropertyName("documents")]
        public List<DocumentVersion> Documents { get; set; }
    }
}
