/*
 * A hosted loop takes queued work items one at a time and awaits each with the host's stopping
 * token before dequeuing the next, so items never overlap. An item that throws is logged and the
 * loop goes on with the next.
 */
using GALDALIA.BEM.FileTransfer.Models;
using Microsoft.Extensions.Hosting;
using System.Threading;

namespace GALDALIA.BEM.FileTransfer.Services;

public class LongRunningService : BackgroundService
{
    private readonly BackgroundWorkerQueue _queue;
    private readonly ILogger<LongRunningService> _logger;

    public LongRunningService(BackgroundWorkerQueue queue, ILogger<LongRunningService> logger)
    {
        _queue = queue;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var workItem = await _queue.DequeueAsync(stoppingToken);
            try
            {
                if(workItem is not null)
                await workItem(stoppingToken);
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
            }
        }
    }
}
