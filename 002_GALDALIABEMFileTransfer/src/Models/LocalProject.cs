/*
 * Stored record of the working project holding server ID, name, root path and maximum file size,
 * with a new random local ID on each construction.
 */
namespace GALDALIA.BEM.FileTransfer.Models;

public class LocalProject : IEntity
{
    public LocalProject(string serverId, string name, string rootFolder, long maxFileSize)
    {
        ServerId = serverId;
        ID = Guid.NewGuid();
        Name = name;
        RootFolder = rootFolder;
        MaxFileSize = maxFileSize;
    }
    public string ServerId { get;}
    public string Name { get; set; }
    public string RootFolder { get; set; }
    public long MaxFileSize { get; set; }
    public Guid ID { get; set; }
}
