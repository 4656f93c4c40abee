/*
 * A stored entity that pairs a generated ID with a cancellation token. Both properties are
 * get-only, so only the token constructor gives them values.
 */
namespace GALDALIA.BEM.FileTransfer.Models;

public class BackgroundServiceCancellationToken : IEntity
{
    public BackgroundServiceCancellationToken()
    {

    }
    public BackgroundServiceCancellationToken(CancellationToken token)
    {
        ID = Guid.NewGuid();
        CancellationToken = token;
    }

    public Guid ID { get; }
    public CancellationToken CancellationToken { get; }
}
