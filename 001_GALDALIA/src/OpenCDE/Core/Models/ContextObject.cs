namespace GALDALIA.OpenCDE.Core.Models
{
    /// <summary>
    /// Object that should given to ViewModel on context method
    /// </summary>
    public class ContextObject
    {
        /// <summary>
        ///     Project ID
        /// </summary>
        public long ProjectId { get; set; }

        /// <summary>
        ///     Folder ID
        /// </summary>
        public long FolderId { get; set; }

        /// <summary>
        ///     Base unit property ID
        /// </summary>
        public long BaseUnitPropertyId { get; set; }
    }
}
