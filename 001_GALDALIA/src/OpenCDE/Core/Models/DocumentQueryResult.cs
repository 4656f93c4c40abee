using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using GALDALIA.OpenCDEApi.Core.Models;

namespace GALDALIA.OpenCDE.Core.Models
{
    /// <summary>
    /// Represents a document returned by a query.
    /// </summary>
    public class DocumentQueryResult
    {
        public DocumentQueryResult()
        {
            Versions = new List<DocumentVersion>();
        }

        /// <summary>
        /// List of the latest document versions (the same type as for document version list). 
        /// The order of the elements in the results is given by the server. 
        /// The size of the array is limited by the scope of the API.
        /// </summary>
        [Required]
        [JsonPropertyName("versions")]
        public List<DocumentVersion> Versions { get; set; }

    }
}
