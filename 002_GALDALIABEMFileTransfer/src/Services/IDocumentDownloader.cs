/*
 * Downloads the documents in the given folders. UIActionsController calls it with batches of at
 * most five folder ids.
 */
using GALDALIA.BEM.FileTransfer.Enums;
using GALDALIA.BEM.FileTransfer.Models;
using GALDALIA.OpenCDE.Core.Models.FileTransfer;
using Microsoft.AspNetCore.SignalR;

namespace GALDALIA.BEM.FileTransfer.Services;

public interface IDocumentDownloader
{
    Task DownloadDocumentsAsync(List<string> folderIds);
}
