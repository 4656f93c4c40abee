/*
 * Holds a thread-safe first-in-first-out queue of background jobs, each taking a cancellation
 * token. Every enqueue releases the semaphore once, so DequeueAsync waits until an item exists,
 * and each release lets one waiter take one item.
 */
using System.Collections.Concurrent;

namespace GALDALIA.BEM.FileTransfer.Services;

public class BackgroundWorkerQueue
{
    private ConcurrentQueue<Func<CancellationToken, Task>> _workItems = new ConcurrentQueue<Func<CancellationToken, Task>>();
    private SemaphoreSlim _signal = new SemaphoreSlim(0);
    public async Task<Func<CancellationToken, Task>?> DequeueAsync(CancellationToken cancellationToken)
    {
        await _signal.WaitAsync(cancellationToken);
        _workItems.TryDequeue(out var workItem);

        return workItem;
    }

    public void QueueBackgroundWorkItem(Func<CancellationToken, Task> workItem)
    {
        if (workItem == null)
        {
            throw new ArgumentNullException(nameof(workItem));
        }

        _workItems.Enqueue(workItem);
        _signal.Release();
    }
}
