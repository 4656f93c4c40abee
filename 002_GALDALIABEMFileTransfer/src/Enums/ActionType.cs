/*
 * Codes for UI action messages, sent to the client as int values.
 */
namespace GALDALIA.BEM.FileTransfer.Enums;

public enum ActionType
{
    ScanningStopped = 0,
    ScanningStarted = 1,
    RunningStopped = 2,
    RunningStarted = 3,
    DownloadStarted = 4,
    DownloadStopped = 5
}
