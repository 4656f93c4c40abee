/*
 * Builds a project's folder tree on disk under rootFolder/projectName from a flat server folder
 * list, and records each folder, the project and the working settings in the embedded store.
 * Folders marked as document-management modules form the top level. The root folders of each
 * module are matched by module ID, and their descendants are found by recursing on ParentId. Each
 * path is checked to stay inside its parent before it is created.
 */
using GALDALIA.BEM.FileTransfer.Models;
using GALDALIA.OpenCDE.Core.Models.FileTransfer;
using System.Net.NetworkInformation;

namespace GALDALIA.BEM.FileTransfer.Services;

public class LocalFolderStructureCreator : ILocalFolderStructureCreator
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<LocalFolderStructureCreator> _logger;
    private readonly IEmbeddedDb _embeddedDb;

    public LocalFolderStructureCreator(
        IConfiguration configuration, 
        ILogger<LocalFolderStructureCreator> logger,
        IEmbeddedDb embeddedDb
        )
    {
        _configuration = configuration;    
        _logger = logger;    
        _embeddedDb = embeddedDb;   
    }
    
    public SettingsModel CreateFolderStructure(string rootFolder, string projectId, string projectName, long maxFileSize, List<FolderModel> folders)
    {
        // Path.Combine joins with the platform's separator: rootFolder C:\Docs with projectName
        // Site gives C:\Docs\Site on Windows.
        string rootPath = Path.Combine(rootFolder, projectName);
        var docManModules = folders.Where(x => x.IsDocManModule);
        // A project with no module folder fails here, before any directory or record is written.
        if(!docManModules.Any())
        {
            throw new Exception("Projektilla ei ole dokumentinhallintaa.");
        }

        if (!Directory.Exists(rootPath))
        {
            _logger.LogInformation("luodaan kansio {path}", rootPath);
            Directory.CreateDirectory(rootPath);
        }

        foreach (var projectRootFolder in docManModules)
        {
            string path = Path.Combine(rootPath, projectRootFolder.Name);
            EnsureWithinParent(rootPath, path);
            var container = CreateDirectory(projectRootFolder, path, projectId);
            _logger.LogInformation("luodaan kansio {path}", path);
            // A module's top-level folders have no ParentId and share its DocManModuleId, and they
            // get the module folder's local ID as their parent.
            var rootFolders = folders.Where(e => e.ParentId == null && !e.IsDocManModule && e.DocManModuleId.Equals(projectRootFolder.DocManModuleId));
            if (rootFolders.Any())
            {
                CreateChildren(projectId, path, folders, rootFolders, container.ID);
            }
        }
        var project = new LocalProject(projectId, projectName, rootPath, maxFileSize);
        _embeddedDb.Save(project);
        // Clearing Settings first leaves exactly one record naming the working project and root
        // folder.
        _embeddedDb.DeleteCollectionContents<Settings>();
        _embeddedDb.Save(new Settings(projectId, rootFolder));
        var settingsModel = new SettingsModel { ProjectName = projectName, RootFolder = rootPath, MaxFileSize = maxFileSize };
        return settingsModel;
    }

    private void CreateChildren(string projectId, string parentPath, List<FolderModel> allFolders, IEnumerable<FolderModel> foldersToCreate, Guid parentId)
    {
        foreach (var folder in foldersToCreate)
        {
            var path = Path.Combine(parentPath, folder.Name);
            EnsureWithinParent(parentPath, path);
            var container = CreateDirectory(folder, path, projectId, parentId);
            // Children are matched on the server FolderId, while the local Guid of the new folder
            // is passed down as parentId. Recursion ends at a leaf because the loop then has
            // nothing to iterate.
            var childFolders = allFolders.Where(e => e.ParentId != null && e.ParentId == folder.FolderId);
            if (childFolders is not null)
            {
                CreateChildren(projectId, path, allFolders, childFolders, container.ID);
            }
        }
    }

    public LocalFolder CreateDirectory(FolderModel folder, string path, string projectId, Guid? parentId = null)
    {
        _logger.LogInformation("luodaan kansio {path}", path);

        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
        var container = new LocalFolder(folder.Name, path, folder.FolderId, folder.CanWrite, folder.CanRead, projectId, parentId, folder.Order);
        // A stored record with the same path is left in place, so reruns add no duplicate; the
        // caller then gets that stored record, whose ID the folder's children take as parent.
        var containerInDb = _embeddedDb.Read<LocalFolder>().Where(_ => _.Path.Equals(path)).FirstOrDefault();
        if (containerInDb == null)
        {
            _embeddedDb.Save(container);
        }
        return containerInDb ?? container;
    }

    private static void EnsureWithinParent(string parentPath, string path)
    {
        // Trimming separators and then adding one keeps C:\Docs\Site2 from passing as inside
        // C:\Docs\Site. A name such as .. resolves outside the parent and throws.
        var parentFull = Path.GetFullPath(parentPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(parentFull, StringComparison.OrdinalIgnoreCase))
        {
            throw new Exception($"Kansion nimi ei kelpaa: {path}");
        }
    }

}
