/*
 * Compares the working project's folder tree on disk with the folders and documents stored in the
 * embedded database, and either reports each file's transfer state to the UI or uploads it. Scan
 * and Syncronize both clear the folder-creation cache, announce start and stop through the message
 * hubs, and run ScanFoldersForChanges with send false or true. Stored folders go through
 * HandleFiles, which hashes and saves each file as a LocalDoc, asks the server in one batch which
 * files exist, and decides a state per file. Folders found on disk but not stored go through
 * HandleExtraFolders, which asks the server whether each may be created and, when sending, creates
 * it before handling its files. A running document count is passed through every handler and
 * returned.
 */
using GALDALIA.BEM.FileTransfer.Helper;
using GALDALIA.BEM.FileTransfer.Models;
using GALDALIA.OpenCDE.Core.Models.FileTransfer;
using LiteDB;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GALDALIA.BEM.FileTransfer.Services
{
    public class ChangesTracker : IChangesTracker
    {
        private readonly ILogger<ChangesTracker> _logger;
        private readonly IEmbeddedDb _embeddedDb;
        private readonly MessageHubs _hubs;
        private readonly ICDEApiClient _cdeApiClient;
        private readonly ILocalFolderStructureCreator _localFolderStructureCreator;
        /// <summary>
        /// Cached server answers on whether a folder may be created, keyed by the stored ancestor's
        /// server id, a dot and the full local path. Both entry points clear it first, so answers
        /// never carry over from one run to the next.
        /// </summary>
        private readonly Dictionary<string, bool> _folderCreationResults;

        public ChangesTracker(
            ILogger<ChangesTracker> logger,
            IEmbeddedDb embeddedDb,
            MessageHubs hubs,
            ICDEApiClient cdeApiClient,
            ILocalFolderStructureCreator localFolderStructureCreator)
        {
            _logger = logger;
            _embeddedDb = embeddedDb;
            _hubs = hubs;
            _cdeApiClient = cdeApiClient;
            _localFolderStructureCreator = localFolderStructureCreator;
            _folderCreationResults = new Dictionary<string, bool>();
        }

        /// <summary>
        /// Preview run: send is false, so files are hashed, recorded and reported, but nothing is
        /// uploaded and no server folder is created.
        /// </summary>
        public async Task Scan()
        {
            _folderCreationResults.Clear();

            await _hubs.SendMessage(new NotifyMessage { Text = "Aloitetaan muutoksien tarkastelu." });
            await _hubs.SendUiAction(new UiAction { ActionType = (int)Enums.ActionType.ScanningStarted });

            await ScanFoldersForChanges(false);

            await _hubs.SendUiAction(new UiAction
            {
                ActionType = (int)Enums.ActionType.ScanningStopped,
            });

            await _hubs.SendMessage(new NotifyMessage { Text = "Muutoksien tarkastelu päättynyt." });
        }

        /// <summary>
        /// Sending run: the same traversal with send true, so files that pass every check are
        /// uploaded, and permitted extra folders are created on the server before their files.
        /// </summary>
        public async Task Syncronize()
        {
            _folderCreationResults.Clear();
            await _hubs.SendMessage(new NotifyMessage { Text = "Aloitetaan muutoksien lähetys." });
            await _hubs.SendUiAction(new UiAction
            {
                ActionType = (int)Enums.ActionType.RunningStarted
            });

            await ScanFoldersForChanges(true);

            await _hubs.SendUiAction(new UiAction
            {
                ActionType = (int)Enums.ActionType.RunningStopped
            });
            await _hubs.SendMessage(new NotifyMessage { Text = "Muutoksien lähetys päättynyt." });
        }

        /// <summary>
        /// Does nothing when no Settings record exists. The project is the LocalProject whose
        /// ServerId equals settings.WorkingProjectId, and the folders are the stored LocalFolders
        /// of that project.
        /// </summary>
        private async Task ScanFoldersForChanges(bool send)
        {
            var settings = _embeddedDb.Read<Settings>().FirstOrDefault();
            if (settings != null)
            {
                var project = _embeddedDb.Read<LocalProject>().Where(_ => _.ServerId == settings.WorkingProjectId).FirstOrDefault();


                var folders = _embeddedDb.Read<LocalFolder>()
                    .Where(_ => _.ProjectId == settings.WorkingProjectId)
                    .ToList();

                // Every subdirectory under the project root, at any depth, is compared by exact
                // string with the stored paths, and unmatched ones become extra folders. Example:
                // stored A and A\B, disk A, A\B and A\C gives one extra folder, A\C.
                var folderPaths = System.IO.Directory.GetDirectories(project.RootFolder, "*", SearchOption.AllDirectories).ToList();
                // Except is evaluated lazily, so the set difference is recomputed at each Any and
                // Count call below.
                var extraFolders = folderPaths.Except(folders.Select(e => e.Path));

                // When the project has no stored folders, extra folders on disk are not handled
                // either; only the no-folders message is sent.
                if (folders.Any())
                {
                    // The reported count is stored plus extra folders, e.g. 5 stored and 2 new
                    // gives 7. It includes stored folders that no longer exist on disk.
                    int foldercount = folders.Count;
                    if (extraFolders.Any())
                    {
                        foldercount = foldercount + extraFolders.Count();
                    }

                    int docCount = 0;

                    if (!send)
                    {
                        await _hubs.SendMessage(new NotifyMessage { Text = $"Löytyi {foldercount} kansiota." });
                    }

                    foreach (var folder in folders)
                    {
                        // A stored folder missing from disk is skipped silently and adds nothing
                        // to the count.
                        if (System.IO.Directory.Exists(folder.Path))
                        {
                            docCount = await HandleFiles(send, settings, project, docCount, folder);

                        }
                    }

                    // Extra folders are handled only after every stored folder.
                    if (extraFolders.Any())
                    {
                        docCount = await HandleExtraFolders(send, settings, project, extraFolders, docCount);
                    }

                    if (docCount > 0)
                    {
                        await _hubs.SendMessage(new NotifyMessage { Text = $"Käytiin läpi {docCount} tiedostoa." });
                    }
                    else
                    {
                        await _hubs.SendMessage(new NotifyMessage { Text = "Kansiorakenteessa ei ollut yhtään tiedostoa." });
                    }
                }
                else
                {
                    await _hubs.SendMessage(new NotifyMessage { Text = "Ei löytynyt yhtään kansiota." });
                }

            }
        }

        /// <summary>
        /// Folders are checked in enumeration order. CanCreateFolder's parent lookup saves a server
        /// call only when a folder's parent path was checked earlier in this loop.
        /// </summary>
        private async Task<int> HandleExtraFolders(bool send, Settings settings, LocalProject project, IEnumerable<string> extraFolders, int docCount)
        {
            foreach (var folder in extraFolders)
            {
                var canCreateFolder = await CanCreateFolder(project, folder);

                docCount = await HandleExtraFolderFiles(settings, project, docCount, folder, canCreateFolder, send);
            }

            return docCount;
        }

        /// <summary>
        /// Returns false when no stored ancestor exists. If the immediate parent's key is cached,
        /// the child inherits that answer without a call. Otherwise the server is asked once per
        /// key and the answer cached. Example: stored ancestor R\A with id 7, extra folders R\A\N
        /// then R\A\N\M. N asks the server under key "7.R\A\N". M, whose nearest stored ancestor is
        /// still R\A, finds "7.R\A\N" as its parent key and reuses N's answer.
        /// </summary>
        private async Task<bool> CanCreateFolder(LocalProject project, string folder)
        {
            var canCreateFolder = false;

            var localParentFolder = TryGetParentFolder(folder);

            if (localParentFolder == null)
            {
                return false;
            }

            var parentFolderId = localParentFolder.ServerId;
            var dInfo = new DirectoryInfo(folder);
            var bulkKey = $"{parentFolderId}." + dInfo.FullName;
            var parentDirectoryPath = new DirectoryInfo(folder).Parent;
            if (parentDirectoryPath != null)
            {
                var bulkKeyParent = $"{parentFolderId}." + parentDirectoryPath.FullName;
                if (_folderCreationResults.ContainsKey(bulkKeyParent))
                {
                    _folderCreationResults.TryGetValue(bulkKeyParent, out canCreateFolder);
                    _folderCreationResults.Add(bulkKey, canCreateFolder);
                    return canCreateFolder;
                }
            }

            // A stored ancestor without a server id means no server call, and the answer stays
            // false.
            if (parentFolderId != null)
            {
                if (!_folderCreationResults.ContainsKey(bulkKey))
                {
                    canCreateFolder = await _cdeApiClient.CanCreateFolder(project.ServerId, parentFolderId, dInfo.Name);

                    _folderCreationResults.Add(bulkKey, canCreateFolder);
                }
                else
                {
                    _folderCreationResults.TryGetValue(bulkKey, out canCreateFolder);
                }
            }


            return canCreateFolder;
        }

        /// <summary>
        /// Without send, each file is counted and reported under a fresh random ID. It is shown as
        /// Pending when the folder may be created, otherwise as FolderNotExistInServer with an
        /// explanation. With send and permission, the folder is created or fetched on the server,
        /// mirrored locally by the structure creator, and its files run through HandleFiles like
        /// any stored folder. With send but no permission, nothing is counted or reported.
        /// </summary>
        private async Task<int> HandleExtraFolderFiles(Settings settings, LocalProject project, int docCount, string folder, bool canCreateFolder, bool send)
        {
            var files = System.IO.Directory.GetFiles(folder);
            if (!send)
            {
                foreach (var file in files)
                {
                    FileInfo info = new FileInfo(file);
                    docCount++;
                    var directoryName = info.DirectoryName;
                    var relativeDocPath = "";
                    if (directoryName != null)
                    {
                        // UI path: strip the root path plus one separator, then the project name
                        // plus one separator. Example: root C:\Docs, project P, directory
                        // C:\Docs\P\X\Y gives X\Y.
                        relativeDocPath = directoryName.Remove(0, settings.RootPath.Length + 1);
                        relativeDocPath = relativeDocPath.Remove(0, project.Name.Length + 1);
                    }

                    var message = "Kansiota ei ole serverillä, se on poistettu tai käyttäjällä ei ole oikeuksia luoda kansiota, dokumenttia ei siirretä.";
                    if (canCreateFolder)
                    {
                        message = "";
                    }

                    await _hubs.SendDocInformation(new DocumentTransferUIItem
                    {
                        ID = Guid.NewGuid(),
                        Name = info.Name,
                        Path = relativeDocPath,
                        FileSize = info.Length,
                        State = canCreateFolder ? (int)Enums.DocTransferState.Pending : (int)Enums.DocTransferState.FolderNotExistInServer,
                        MessageText = message,
                        NewVersion = false
                    });
                }
            }
            else if (send & canCreateFolder)
            {
                var localParentFolder = TryGetParentFolder(folder);
                if (localParentFolder != null)
                {
                    var dInfo = new DirectoryInfo(folder);
                    var bemFolder = await _cdeApiClient.CreateOrGetFolder(project.ServerId, localParentFolder.ServerId, dInfo.Name);

                    var localFolder = _localFolderStructureCreator.CreateDirectory(bemFolder, dInfo.FullName, project.ServerId, localParentFolder.ID);
                    await _hubs.SendMessage(new NotifyMessage { Text = "Luotu kansio: '" + bemFolder.Name + "' palvelimelle." });

                    // HandleFiles continues the same running count and returns the updated value.
                    docCount = await HandleFiles(true, settings, project, docCount, localFolder);
                }

            }

            return docCount;
        }

        /// <summary>
        /// An empty folder returns the count unchanged without any server call. Otherwise every
        /// file is hashed and saved, then one existence query covers them all. Each file's checks
        /// run in order, and later ones overwrite earlier ones: server result, then missing write
        /// rights, then size limit. So an oversized file in a read-only folder ends as
        /// MaxFileSizeExceed. Uploads happen once, after the loop.
        /// </summary>
        private async Task<int> HandleFiles(bool send, Settings settings, LocalProject project, int docCount, LocalFolder folder)
        {
            var files = System.IO.Directory.GetFiles(folder.Path);
            if (files.Length == 0)
            {
                return docCount;
            }

            List<DocExistModel> filesToCheck = new List<DocExistModel>();
            List<LocalDoc> localDocs = new List<LocalDoc>();
            foreach (var file in files)
            {
                // Must run for every file before the existence query, because it creates or
                // refreshes the LocalDoc records read back in the second loop.
                AddToFilesToCheck(settings, folder, filesToCheck, file);
            }

            var checkedFiles = await _cdeApiClient.CheckFileExistence(filesToCheck);
            List<LocalDoc> filesToBeSend = new List<LocalDoc>();

            foreach (var file in files)
            {
                docCount++;
                FileInfo info = new FileInfo(file);

                // Re-read so the record saved by AddToFilesToCheck, with its fresh Key, is the one
                // updated, reported and uploaded.
                var localDoc = _embeddedDb.Read<LocalDoc>().Where(_ => _.FullPath == file).FirstOrDefault();
                localDocs.Add(localDoc);

                var directoryName = info.DirectoryName;
                var relativeDocPath = "";
                if (directoryName != null)
                {
                    relativeDocPath = directoryName.Remove(0, settings.RootPath.Length + 1);
                    relativeDocPath = relativeDocPath.Remove(0, project.Name.Length + 1);
                }

                var state = 0;
                var message = "";
                var canSend = true;

                if (folder.CanWrite && localDoc.Key != null)
                {
                    // The server answer is matched by file name only. SingleOrDefault throws if
                    // two returned entries share that name.
                    var existsInServer = checkedFiles.SingleOrDefault(e => e.Name == info.Name);
                    HandleExistenceResult(localDoc, ref state, ref message, ref canSend, existsInServer);
                }
                if (!folder.CanWrite)
                {
                    canSend = false;
                    state = (int)Enums.DocTransferState.NoRights;
                    message = "Ei kirjoitusoikeutta kansioon, dokumenttia ei siirretä.";
                }
                if (info.Length > project.MaxFileSize)
                {
                    canSend = false;
                    state = (int)Enums.DocTransferState.MaxFileSizeExceed;
                    message = "Dokumentin koko ylittää maksimikoon.";
                }

                // In preview, NewVersion is set when no check fired and the document already has a
                // server id, meaning the upload would add a version.
                if (!send)
                {
                    await _hubs.SendDocInformation(new DocumentTransferUIItem
                    {
                        ID = localDoc.ID,
                        Name = info.Name,
                        Path = relativeDocPath,
                        FileSize = info.Length,
                        State = state,
                        MessageText = message,
                        NewVersion = (state == 0 && localDoc.ServerId != null),
                    });
                }
                else
                {
                    // In send mode, the UI path and message ride on the LocalDoc objects handed to
                    // the upload; they are not saved here.
                    localDoc.UiPath = relativeDocPath;
                    localDoc.UiMessage = message;
                    if (canSend)
                    {
                        filesToBeSend.Add(localDoc);
                    }
                }

            }

            if (filesToBeSend.Any())
            {
                await SendFiles(filesToBeSend);
            }
            return docCount;
        }

        /// <summary>
        /// On every scan the content hash and size are recomputed and the record is saved. An
        /// unknown path gets a new record with a new Guid. The resulting DocExistModel carries file
        /// name, folder server id, working project id and hash for the batch check.
        /// </summary>
        private void AddToFilesToCheck(Settings settings, LocalFolder folder, List<DocExistModel> filesToCheck, string file)
        {
            FileInfo info = new FileInfo(file);

            var localDoc = _embeddedDb.Read<LocalDoc>().Where(_ => _.FullPath == file).FirstOrDefault();
            if (localDoc == null)
            {
                localDoc = new LocalDoc(Guid.NewGuid(), info.FullName, info.Name);
                localDoc.Key = FileHelper.ComputeHash(info.FullName);
                localDoc.FileSize = info.Length;
                _embeddedDb.Save(localDoc);
            }
            else
            {
                localDoc.FileSize = info.Length;
                localDoc.Key = FileHelper.ComputeHash(info.FullName);
                _embeddedDb.Save(localDoc);
            }

            DocExistModel doc = new DocExistModel
            {
                FileName = localDoc.Filename,
                FolderID = folder.ServerId,
                ProjectId = settings.WorkingProjectId,
                Key = localDoc.Key,
            };
            filesToCheck.Add(doc);
        }

        /// <summary>
        /// Nothing changes when the server returned no entry. Otherwise ServerId is copied, and the
        /// three checks run in order so a later one wins: deleted document beats already sent,
        /// which beats folder deleted. The URL is filled only if none is stored. The record is
        /// saved whether or not a flag was set.
        /// </summary>
        private void HandleExistenceResult(LocalDoc localDoc, ref int state, ref string message, ref bool canSend, SimpleDocModel existsInServer)
        {
            if (existsInServer != null && localDoc != null)
            {
                localDoc.ServerId = existsInServer.DocId;

                if (existsInServer.FolderDeleted)
                {
                    canSend = false;
                    state = (int)Enums.DocTransferState.FolderNotExistInServer;
                    message = "Kansio on poistettu palvelimelta, dokumenttia ei siirretä";
                }
                if (existsInServer.VersionAlreadyInServer)
                {
                    canSend = false;
                    state = (int)Enums.DocTransferState.AllReadySent;
                    message = "Sama dokumentti on jo serverillä";
                    if (localDoc.BemUrl == null && existsInServer.Url != null)
                    {
                        localDoc.BemUrl = existsInServer.Url;
                    }
                }
                if (existsInServer.Deleted)
                {
                    canSend = false;
                    state = (int)Enums.DocTransferState.DeletedOnServer;
                    message = "Dokumentti on poistettu serveriltä";
                    localDoc.DeletedFromServer = true;
                }

                _embeddedDb.Save(localDoc);
            }
        }

        /// <summary>
        /// Each result pairs a LocalDoc ID with a URL; the matching document stores the URL and is
        /// saved. Results with unknown IDs are ignored.
        /// </summary>
        private async Task SendFiles(List<LocalDoc> localDocs)
        {
            var results = await _cdeApiClient.UploadDocumentAsync(localDocs);

            foreach (var result in results)
            {
                var localDoc = localDocs.SingleOrDefault(e => e.ID == result.Item1);
                if (localDoc != null)
                {
                    localDoc.BemUrl = result.Item2;
                    _embeddedDb.Save(localDoc);
                }
            }
        }

        /// <summary>
        /// Walks upward from the parent of the given path, one database query per level, and
        /// returns the first stored folder whose path matches exactly. Returns null at the
        /// filesystem root. The given path itself is never matched.
        /// </summary>
        private LocalFolder TryGetParentFolder(string path)
        {
            var info = new DirectoryInfo(path);
            if (info.Parent == null)
            {
                return null;
            }

            var parentDirectory = info.Parent;

            while (parentDirectory != null)
            {
                var localFolder = _embeddedDb.Read<LocalFolder>().Where(x => x.Path == parentDirectory.FullName).FirstOrDefault();
                if (localFolder != null)
                {
                    return localFolder;
                }

                parentDirectory = parentDirectory.Parent;

            }
            return null;
        }
    }
}
