/*
 * A hosted loop takes queued work items one at a time and awaits each with the host's stopping
 * token before dequeuing the next, so items never overlap.
 */
using GALDALIA.BEM.FileTransfer.Models;
using Microsoft.Extensions.Hosting;
using System.Threading;

namespace GALDALIA.BEM.FileTransfer.Services;

public class LongRunningService : BackgroundService
{
    private readonly BackgroundWorkerQueue _queue;

    public LongRunningService(BackgroundWorkerQueue queue)
    {
        _queue = queue;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var workItem = await _queue.DequeueAsync(stoppingToken);
            if(workItem is not null)
            await workItem(stoppingToken);
        }
    }
}
