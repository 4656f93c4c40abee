/*
 * Creates local directories for a project's server folders under a root folder and returns the
 * resulting settings. CreateDirectory handles one folder with an optional parent id.
 */
using GALDALIA.BEM.FileTransfer.Models;
using GALDALIA.OpenCDE.Core.Models.FileTransfer;

namespace GALDALIA.BEM.FileTransfer.Services;

public interface ILocalFolderStructureCreator
{
    SettingsModel CreateFolderStructure(string rootFolder, string projectId, string projectName, long maxFileSize, List<FolderModel> folders);

    LocalFolder CreateDirectory(FolderModel folder, string path, string projectId, Guid? parentId);
}
