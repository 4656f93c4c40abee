namespace GALDALIA.OpenCDE.Core.Models.FileTransfer
{
    /// <summary>
    /// Represents one folder of a project's folder structure.
    /// </summary>
    public class FolderModel
    {
        /// <summary>
        /// Intializes an instance of Folder model.
        /// </summary>
        public FolderModel()
        {
            DocManModuleId = string.Empty;
        }

        /// <summary>
        /// Name of the folder.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Id of the folder.
        /// </summary>
        public string FolderId { get; set; }
        /// <summary>
        /// Id of the parent folder, null at the top level of a document management module.
        /// </summary>
        public string ParentId { get; set; }
        /// <summary>
        /// Determines if this folder is a document management module.
        /// </summary>
        public bool IsDocManModule { get; set; }
        /// <summary>
        /// Id of the document management module this folder belongs to.
        /// </summary>
        public string DocManModuleId { get; set; }
        /// <summary>
        /// Determines if the user may read the folder.
        /// </summary>
        public bool CanRead { get; set; }
        /// <summary>
        /// Determines if the user may write to the folder.
        /// </summary>
        public bool CanWrite { get; set; }
        /// <summary>
        /// Order of the folder in the folder structure.
        /// </summary>
        public int Order { get; set; }
    }
}
