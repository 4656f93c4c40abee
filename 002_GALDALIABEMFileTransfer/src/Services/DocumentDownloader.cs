/*
 * Downloads the latest server versions of documents into selected local folders of the working
 * project. DownloadDocumentsAsync resolves the folder ids to readable stored LocalFolders, fetches
 * their document lists from the server, and passes each returned folder to ProcessFolderDocs. A
 * missing file is downloaded, a file of equal size is left alone, and a file of different size is
 * replaced only when its stored hash matches one of the server's version keys. Progress is sent
 * through the hubs' download channels.
 */
using LiteDB;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GALDALIA.BEM.FileTransfer.Helper;
using GALDALIA.OpenCDE.Core.Models.FileTransfer;
using GALDALIA.BEM.FileTransfer.Models;
using GALDALIA.BEM.FileTransfer.Enums;

namespace GALDALIA.BEM.FileTransfer.Services
{
	public class DocumentDownloader : IDocumentDownloader
	{
		private readonly ICDEApiClient _cdeApiClient;
		private readonly IEmbeddedDb _embeddedDb;
		private readonly ILogger<DocumentDownloader> _logger;
		private readonly MessageHubs _hubs;

		public DocumentDownloader(ICDEApiClient cdeApiClient, IEmbeddedDb embeddedDb, ILogger<DocumentDownloader> logger, MessageHubs hubs)
		{
			_cdeApiClient = cdeApiClient;
			_embeddedDb = embeddedDb;
			_logger = logger;
			_hubs = hubs;
		}

		public async Task DownloadDocumentsAsync(List<string> folderIds)
		{	
			var settings = _embeddedDb.Read<Models.Settings>().FirstOrDefault();
			var project = _embeddedDb.Read<LocalProject>().Where(_ => _.ServerId == settings.WorkingProjectId).FirstOrDefault();

			// Each id must be Guid text, since Guid.Parse throws on any other format. Folders
			// without read rights are dropped before the server call.
			var folderGuids = folderIds.Select(Guid.Parse).ToList();			
			var localFolders = _embeddedDb.Read<LocalFolder>().Where(_ => folderGuids.Contains(_.ID) && _.CanRead);

			await _hubs.SendDownloadMessage(new NotifyMessage { Text = "Etsitään dokumentteja kansioista." });
			var folderDocs = await _cdeApiClient.FindFolderDocumentInformation(settings.WorkingProjectId, localFolders.Select(_ => _.ServerId).ToList());

			// A null answer ends the run with no completion message.
			if (folderDocs == null)
			{
				return;
			}
			foreach (var folder in folderDocs)
			{
				await ProcessFolderDocs(settings, project, folder);

			}
		}
		
			

		/// <summary>
		/// The local folder is looked up by the server id in the answer, and every document is
		/// written into that folder's path.
		/// </summary>
		private async Task ProcessFolderDocs(Models.Settings settings, LocalProject project, FolderDocumentsModel folderDocs)
		{						
			var documentList = folderDocs.Documents;			
			var folder = _embeddedDb.Read<LocalFolder>().Where(_ => _.ServerId == folderDocs.FolderId).FirstOrDefault();
			await _hubs.SendDownloadMessage(new NotifyMessage { Text = "Aloitetaan dokumenttien lataus kansiosta '" + folder.Name + "'." });
			await _hubs.SendDownloadMessage(new NotifyMessage { Text = $"Kansiossa {documentList.Count} dokumenttia." });
			foreach (var docInfo in documentList)
			{
				// Skips names that are empty or resolve outside the folder, such as "..\x.txt" or
				// an absolute path, with a warning.
				if (!IsInsideFolder(folder.Path, docInfo.LatestVersion.FileDescription.Name))
				{
					_logger.LogWarning("Dokumentin nimi ei ole kelvollinen tiedostonimi kansiossa: " + docInfo.LatestVersion.FileDescription.Name);
					continue;
				}
				var fullPath = Path.Combine(folder.Path, docInfo.LatestVersion.FileDescription.Name);
				if (!File.Exists(fullPath))
				{
					// A fresh record with a new Guid and no hash, so a later size mismatch cannot
					// match any server version key.
					var localDoc = CreateLocalDoc(docInfo, fullPath);					
					
					await SendUiMessage(
						localDoc,
						folder.Path,
						DocTransferState.Downloading,
						"Ladataan dokumenttia",
						project.Name,
						settings.RootPath,					
						docInfo.LatestVersion.FileDescription.SizeInBytes);

					await _cdeApiClient.DownloadDocument(
						docInfo.LatestVersion.Links.DocumentVersionDownload.Url,
						folder.Path,
						docInfo.LatestVersion.FileDescription.Name);
				
					await SendUiMessage(
						localDoc,
						folder.Path,
						DocTransferState.DownloadFinished,
						"Dokumentti ladattu",

						project.Name,
						settings.RootPath,						
						docInfo.LatestVersion.FileDescription.SizeInBytes);
					_logger.LogInformation("Ladattu dokkari " + docInfo.LatestVersion.Title);
					await _hubs.SendDownloadMessage(new NotifyMessage { Text = "Ladattu dokumentti " + docInfo.LatestVersion.Title });
				}
				else
				{
					var info = new FileInfo(fullPath);

					var localDoc = _embeddedDb.Read<LocalDoc>().Where(_ => _.FullPath == fullPath).FirstOrDefault();
					if (localDoc == null)
                    { 
						localDoc = CreateLocalDoc(docInfo, fullPath);
					}
					// Equal size counts as the same document; contents are not compared.
					if (info.Length == docInfo.LatestVersion.FileDescription.SizeInBytes)
					{
						await SendUiMessage(
						localDoc,
						folder.Path,
						DocTransferState.NotDownloading,
						"Sama dokumentti on jo kansiossa",

						project.Name,
						settings.RootPath,						
						info.Length);
					}
					else
                    {
						// Overwrite only when the stored hash equals some server version key,
						// meaning the local file is a copy of a server version. Any other file is
						// kept as a local edit. The hash is not recomputed here; it is the one the
						// change tracker last saved.
						if (localDoc.Key != null && docInfo.AllVersionsKeys.Any(e => e.Equals(localDoc.Key))) 
						{
							await SendUiMessage(
								localDoc,
								folder.Path,
								DocTransferState.Downloading,
								"Ladataan dokumenttia",

								project.Name,
								settings.RootPath,
								docInfo.LatestVersion.FileDescription.SizeInBytes);

							await _cdeApiClient.DownloadDocument(
								docInfo.LatestVersion.Links.DocumentVersionDownload.Url,
								folder.Path,
								docInfo.LatestVersion.FileDescription.Name);

							await SendUiMessage(
								localDoc,
								folder.Path,
								DocTransferState.DownloadFinished,
								"Dokumentti ladattu",

								project.Name,
								settings.RootPath,
								docInfo.LatestVersion.FileDescription.SizeInBytes);
							_logger.LogInformation("Ladattu dokkari " + docInfo.LatestVersion.Title);
							await _hubs.SendDownloadMessage(new NotifyMessage { Text = "Ladattu dokumentti " + docInfo.LatestVersion.Title });
						}

						else
						{
							await SendUiMessage(
								localDoc,
								folder.Path,
								DocTransferState.NotDownloading,
								"Lokaali dokumentti ei ole mikään BEM:ssä oleva versio, mahdollisesti muokattu lokaalisti. Serverin versiota ei ladata.",

								project.Name,
								settings.RootPath,
								info.Length);
						}
					}					
					
				}

			}
			await _hubs.SendDownloadMessage(new NotifyMessage { Text = "Dokumenttien lataus kansiosta '" + folder.Name + "'  päättynyt." });
		}

		/// <summary>
		/// Both paths are made absolute, and the base gets a trailing separator so a sibling like
		/// C:\Data\Folder2 does not pass as inside C:\Data\Folder. The comparison ignores case.
		/// </summary>
		private static bool IsInsideFolder(string folderPath, string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
			{
				return false;
			}
			var basePath = Path.GetFullPath(folderPath);
			var baseWithSeparator = basePath.EndsWith(Path.DirectorySeparatorChar) ? basePath : basePath + Path.DirectorySeparatorChar;
			var target = Path.GetFullPath(Path.Combine(basePath, fileName));
			return target.StartsWith(baseWithSeparator, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Saved with only ID, path and file name, without a key or server id.
		/// </summary>
		private LocalDoc CreateLocalDoc(Document docInfo, string fullPath) 
		{
			var localDoc = new LocalDoc(Guid.NewGuid(), fullPath, docInfo.LatestVersion.FileDescription.Name);
						
			_embeddedDb.Save(localDoc);
			return localDoc;
			
		}

		/// <summary>
		/// The folder path, not the file path, is shortened: root C:\Docs, project P and folder
		/// C:\Docs\P\A give A. NewVersion is always false for downloads.
		/// </summary>
		private async Task SendUiMessage(
            LocalDoc localDoc,
            string path, 			
			DocTransferState state, 
			string message,
			string projectName,
			string rootPath,
			long filesize)
        {
            var relativeDocPath = path.Remove(0, rootPath.Length + 1);
			relativeDocPath = relativeDocPath.Remove(0, projectName.Length + 1);

            await _hubs.SendDownloadDocInformation(new DocumentTransferUIItem
            {
                ID = localDoc.ID,
                Name = localDoc.Filename,
                Path = relativeDocPath,
                FileSize = filesize,
                State = (int)state,
				MessageText = message,
				BemUrl = localDoc.BemUrl,
				NewVersion = false
			});
        }
    }
}
