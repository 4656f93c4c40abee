/*
 * Stored record for one mirrored folder, linking its local path to the server folder ID and to its
 * local parent through ParentId.
 */
namespace GALDALIA.BEM.FileTransfer.Models;

public class LocalFolder : IEntity
{
    public LocalFolder(string name, string path, string serverId, bool canWrite, bool canRead, string projectId, Guid? parentId, int order)
    {
        Name = name;
        Path = path;
        ServerId = serverId;
        CanWrite = canWrite;
        CanRead = canRead;
        ProjectId = projectId;
        // A new random ID on each construction keeps the local ID separate from the server's.
        ID = Guid.NewGuid();
        ParentId = parentId;
        Order = order;
    }
    public LocalFolder()
    {
        Name = "";
        Path = "";
        ServerId = "";
        ProjectId = "";
    }
    public Guid ID { get; set; }
    public string Name { get; set; }
    public string Path { get; set; }
    public string ServerId { get; set; }
    public bool CanWrite { get; set; }
    public bool CanRead { get;set; }
    public string ProjectId { get; set; }
    public Guid? ParentId { get; set; }
    public int Order { get; set; }
    /// <summary>
    /// Only folders without a parent, the top level, report as expanded.
    /// </summary>
    public bool Expanded => ParentId == null;
}
