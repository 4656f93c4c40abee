using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary>
    /// Version of a document.
    /// </summary>
    public class DocumentVersion
    {
        /// <summary>
        /// HATEOAS links to REST API resources for working with the document version.
        /// </summary>
        [Required]
        [JsonPropertyName("links")]
        public DocumentVersionLinks Links { get; set; }

        /// <summary>
        /// Version number is as an alphanumeric string. 
        /// The last version number is the highest version number from all existing versions of a given document.
        /// </summary>
        [Required]
        [JsonPropertyName("version_number")]
        public string VersionNumber { get; set; }

        /// <summary>
        /// Version index is a monotonically increasing non-negative integer denoting ordering of the document versions. 
        /// Zero denotes the initial version of the document. 
        /// The subsequent versions are denoted by integers increasing by one.
        /// </summary>
        [Required]
        [JsonPropertyName("version_index")]
        public long VersionIndex { get; set; }

        /// <summary>
        /// When the document version was created.
        /// </summary>
        [Required]
        [JsonPropertyName("creation_date")]
        public DateTime CreationDate { get; set; }

        /// <summary>
        /// Title of the document. All versions of the same document should have the same title.
        /// </summary>
        [Required]
        [JsonPropertyName("title")]
        public string Title { get; set; }

        /// <summary>
        /// Description of the document version file.
        /// </summary>
        [Required]
        [JsonPropertyName("file_description")]
        public FileDescription FileDescription { get; set; }

        /// <summary>
        /// ID of the document to which this description pertains. 
        /// If this document ID is null, then the entire descriptor is for a new yet to be created document.
        /// </summary>
        [Required]
        [JsonPropertyName("document_id")]
        public string DocumentId { get; set; }
    }
}
