/*
 * Upload and download states of a document. The explicit numbers fix each state's integer value.
 */
namespace GALDALIA.BEM.FileTransfer.Enums;

public enum DocTransferState
{
    Pending = 0,
    Transferring = 1,
    Finished = 2,
    NoRights = 3,
    AllReadySent = 4,
    Error = 5,
    FolderNotExistInServer = 6,
    Downloading = 7,
    DownloadFinished = 8,
    NotDownloading = 9,
    DeletedOnServer = 10,
    MaxFileSizeExceed = 11
}
