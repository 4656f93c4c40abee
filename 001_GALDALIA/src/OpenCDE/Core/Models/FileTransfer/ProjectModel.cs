namespace GALDALIA.OpenCDE.Core.Models.FileTransfer
{
    /// <summary>
    /// Represents a project of the user.
    /// </summary>
    public class ProjectModel
    {
        /// <summary>
        /// Id of the project.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Identifier of the project.
        /// </summary>
        public string Identifier { get; set; }
        /// <summary>
        /// Name of the project.
        /// </summary>
        public string Name { get; set; }
    }
}
