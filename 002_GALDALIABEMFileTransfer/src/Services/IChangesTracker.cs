/*
 * UIActionsController runs Scan and Syncronize as queued background work.
 */
using System.Threading.Tasks;

namespace GALDALIA.BEM.FileTransfer.Services;

public interface IChangesTracker
{
    Task Scan();

    Task Syncronize();
}
