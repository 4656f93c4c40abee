namespace GALDALIA.OpenCDE.Core.Models.FileTransfer
{
    /// <summary>
    /// Represents a local file whose existence on the server is checked.
    /// </summary>
    public class DocExistModel
    {
        /// <summary>
        /// Name of the file.
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// Id of the folder of the file.
        /// </summary>
        public string FolderID { get; set; }
        /// <summary>
        /// Id of the project of the file.
        /// </summary>
        public string ProjectId { get; set; }
        /// <summary>
        /// SHA-256 hash of the file content.
        /// </summary>
        public string Key { get; set; }
    }
}
