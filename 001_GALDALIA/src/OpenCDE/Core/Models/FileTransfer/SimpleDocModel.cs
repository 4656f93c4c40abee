namespace GALDALIA.OpenCDE.Core.Models.FileTransfer
{
    /// <summary>
    /// Represents a simple document model.
    /// </summary>
    public class SimpleDocModel
    {
        /// <summary>
        /// Id of the selected document.
        /// </summary>
        public long DocId { get; set; }
        /// <summary>
        /// Name of the selected document.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Title of the selected document.
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Determines if the selected document its already in the server.
        /// </summary>
        public bool VersionAlreadyInServer { get; set; }
        /// <summary>
        /// URL of the server.
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// Determines if the selected document was deleted physically.
        /// </summary>
        public bool Deleted { get; set; }
        /// <summary>
        /// Determines if the folder was deleted.
        /// </summary>
        public bool FolderDeleted { get; set; }
    }
}
