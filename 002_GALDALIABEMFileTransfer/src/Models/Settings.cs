/*
 * Record naming the working project and root path, whose get-only properties take their values
 * only from the constructor.
 */
namespace GALDALIA.BEM.FileTransfer.Models;

public class Settings : IEntity
{
    public Settings(string workingProjectId, string rootPath)
    {
        WorkingProjectId = workingProjectId;
        RootPath = rootPath;
        ID = Guid.NewGuid();
    }

    public Guid ID { get; }

    public string WorkingProjectId { get; }

    public string RootPath { get; }
}
