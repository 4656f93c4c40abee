namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary>
    /// One entry of the document metadata.
    /// </summary>
    public class DocumentMetadataEntry
    {
    }
}
