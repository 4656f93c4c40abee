/*
 * Defines the remote document operations. It can upload local documents, check which files already
 * exist, list the documents in folders, download a file to a target path, and check or create
 * folders. Listing folder documents and creating folders may return null.
 */
using GALDALIA.BEM.FileTransfer.Models;
using GALDALIA.OpenCDE.Core.Models.FileTransfer;

namespace GALDALIA.BEM.FileTransfer.Services;

public interface ICDEApiClient
{
    Task<List<Tuple<Guid, string>>> UploadDocumentAsync(List<LocalDoc> localDocs);

    Task<List<SimpleDocModel>> CheckFileExistence(List<DocExistModel> models);

    Task<List<FolderDocumentsModel>?> FindFolderDocumentInformation(string projectId, List<string> folderIds);

    Task DownloadDocument(string url, string targetPath, string filename);

    Task<bool> CanCreateFolder(string projectId, string folderId, string name);

    Task<FolderModel?> CreateOrGetFolder(string projectId, string folderId, string name);
}
