using System.Collections.Generic;
using GALDALIA.OpenCDEApi.Core.Models;

namespace GALDALIA.OpenCDE.Core.Models.FileTransfer
{
    /// <summary>
    /// Represents a folder documents model.
    /// </summary>
    public class FolderDocumentsModel
    {
        /// <summary>
        /// Intializes an instance of Folder Document model.
        /// </summary>
        public FolderDocumentsModel()
        {
            Documents = new List<Document>();
        }

        /// <summary>
        /// List of documents of this folder.
        /// </summary>
        public List<Document> Documents { get; set; }

        /// <summary>
        /// Contains the Id of this folder.
        /// </summary>
        public string FolderId { get; set; }
    }
}
