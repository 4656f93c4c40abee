using System.Collections.Generic;
using GALDALIA.OpenCDEApi.Core.Models;

namespace GALDALIA.OpenCDE.Core.Models.FileTransfer
{
    /// <summary>
    /// Project folder model, it's used to show the data about project and it's folders.
    /// </summary>
    public class ProjectFolderModel
    {
        /// <summary>
        /// Id of the project folder.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Identifier of the project folder.
        /// </summary>
        public string Identifier { get; set; }
        /// <summary>
        /// Name of the project folder.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Folders inside this project folder
        /// </summary>
        public List<FolderModel> Folders { get; set; }
        /// <summary>
        /// Determines the maximum file size of an upload allowed to the OpenCDE server.
        /// </summary>
        public long FileMaxSize { get; set; }
    }
}
