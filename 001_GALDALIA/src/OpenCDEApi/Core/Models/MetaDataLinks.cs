using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary>
    /// HATEOAS links to REST API resources for working with the document version metadata.
    /// </summary>
    public class MetaDataLinks
    {
        /// <summary>
        /// HATEOAS link to the document version metadata resource. Use this link to get an update regarding the document version metadata.
        /// </summary>
        [JsonPropertyName("self")]
        public LinkData Self { get; set; }

        /// <summary>
        /// HATEOAS link to the last version of a document. For new documents this link points to the document on which the version is based or points to null. 
        /// For updated documents it may point to null however, for other document versions it is suggested to return back a link to a previous version (useful for sorting the versions in chronological order).
        /// </summary>
        [JsonPropertyName("document_reference")]
        public LinkData DocumentReference { get; set; }
    }
}
