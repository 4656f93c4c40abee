/*
 * Progress record pushed to the UI for one document transfer, carrying size, state, version and
 * message text. Each new instance gets its own random ID.
 */
namespace GALDALIA.BEM.FileTransfer.Models;

public class DocumentTransferUIItem
{
    public DocumentTransferUIItem()
    {
        ID = Guid.NewGuid();
    }
    public Guid ID { get; set; }
    public string BemUrl { get; set; }
    public long FileSize { get; set; }
    public int State { get; set; }
    public string MessageText { get; set; }
    public long Version { get; set; }
    public string Path { get; set; }
    public string Name { get; set; }
    public bool NewVersion { get; set; }
}
