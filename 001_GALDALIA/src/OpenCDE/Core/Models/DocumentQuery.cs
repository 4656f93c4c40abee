using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDE.Core.Models
{
    /// <summary>
    ///     Used to get the latest document versions.
    /// </summary>
    public class DocumentQuery
    {
        /// <summary>
        /// List of document identifiers whose last versions should be returned. 
        /// The order of the elements in the results is the same as in this array. 
        /// Undefined identifiers will be ignored. Array limitation is the scope of the API.
        /// </summary>
        [Required] [JsonPropertyName("document_ids")]
        public List<string> DocumentIds { get; set; }
    }
}
