/*
 * Stored record for one local file and its transfer state, keyed by ID.
 */
namespace GALDALIA.BEM.FileTransfer.Models;

public class LocalDoc : IEntity
{
    public LocalDoc()
    {
        Filename = string.Empty;
        FullPath = string.Empty;
    }
    /// <summary>
    /// This constructor leaves UiMessage, Key and BemUrl null, whereas the parameterless one sets
    /// Filename and FullPath to empty strings.
    /// </summary>
    public LocalDoc(Guid id, string fullpath, string filename)
    {
        ID = id;
        FullPath = fullpath;
        Filename = filename;
    }
    public Guid ID { get ; set; }
    public string FullPath { get; set; }
    public string? UiPath { get; set; }
    public string UiMessage { get; set; }
    public string? Filename { get; set; }
    public bool Sent{ get; set; }
    public string Key { get; set; }
    public string BemUrl { get; set; }
    public long FileSize { get; set; }
    public long? ServerId { get; set; }
    public bool DeletedFromServer { get; set; }
}
