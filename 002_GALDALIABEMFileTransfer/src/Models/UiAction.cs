/*
 * A UI command identified only by an integer type; the hub logs DownloadStopped before
 * broadcasting it.
 */
namespace GALDALIA.BEM.FileTransfer.Models;

public class UiAction
{
    public int ActionType { get; set; }
}
