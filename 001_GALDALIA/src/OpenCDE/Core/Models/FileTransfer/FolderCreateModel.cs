using GALDALIA.OpenCDEApi.Core.Models;

namespace GALDALIA.OpenCDE.Core.Models.FileTransfer
{
    /// <summary>
    /// Represents a folder creation model.
    /// </summary>
    public class FolderCreateModel
    {
        /// <summary>
        /// Gets or sets the Id of the parent folder of this folder
        /// </summary>
        public string ParentFolderId { get; set; }

        /// <summary>
        /// Gets or sets the project id of this folder is created
        /// </summary>
        public string ProjectId { get; set; }
        
        /// <summary>
        /// Gets or sets the new folder name
        /// </summary>
        [NoScriptTag]
        public string NewFolderName { get; set; }
    }
}
