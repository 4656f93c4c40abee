/*
 * A SignalR hub that rebroadcasts notices, document transfer items and UI actions to all connected
 * clients under fixed method names the client must handle. Upload and download each use their own
 * names. It sends through the hub context, so the singleton that the services call reaches the
 * clients as well as a hub instance made for a client's call.
 */
using GALDALIA.BEM.FileTransfer.Enums;
using GALDALIA.BEM.FileTransfer.Models;
using Microsoft.AspNetCore.SignalR;
using System;

namespace GALDALIA.BEM.FileTransfer.Services;
public class MessageHubs : Hub
{
    private readonly IHubContext<MessageHubs> _hubContext;

    public MessageHubs(IHubContext<MessageHubs> hubContext)
    {
        _hubContext = hubContext;
    }

    public async Task SendMessage(NotifyMessage message)
    {
        await _hubContext.Clients.All.SendAsync("ReceiveMessage", message);
    }

    public async Task SendDownloadMessage(NotifyMessage message)
    {
        await _hubContext.Clients.All.SendAsync("ReceiveDownloadMessage", message);
    }

    public async Task SendDocInformation(DocumentTransferUIItem doc)
    {
        await _hubContext.Clients.All.SendAsync("ReceiveDoc", doc);
    }

    public async Task SendDownloadDocInformation(DocumentTransferUIItem doc)
    {
        await _hubContext.Clients.All.SendAsync("ReceiveDownloadDoc", doc);
    }

    public async Task SendUiAction(UiAction uiAction)
    {
        // DownloadStopped also writes a console line and is then broadcast like any other action.
        if(uiAction.ActionType == (int)ActionType.DownloadStopped)
        {
            Console.WriteLine("Dokemnttien lataus päättynyt!");
        }
        await _hubContext.Clients.All.SendAsync("UiAction", uiAction);
    }
}
