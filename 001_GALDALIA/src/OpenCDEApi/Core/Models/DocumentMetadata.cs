using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary>
    /// Object to come the document metadata
    /// </summary>
    public class DocumentMetadata
    {
        /// <summary>
        /// Object entity with the document metadata array
        /// </summary>
        [JsonPropertyName("metadata")]
        public List<DocumentMetadataEntry> Metadata { get; set; }
    }
}
