/*
 * Marks stored entities. The embedded database methods accept only types that expose a Guid ID.
 */
namespace GALDALIA.BEM.FileTransfer.Models
{
    public interface IEntity
    {
        Guid ID { get; }
    }
}
