/*
 * Handles UI commands that start work in the background or change local state. Scanning,
 * synchronizing and downloading are queued on the shared BackgroundWorkerQueue, and the action
 * returns 200 at once without waiting for the work. The working project is found by taking the
 * first Settings record and matching its WorkingProjectId against LocalProject.ServerId. Other
 * actions clear stored settings, clear local data through the authentication service, or open a
 * document's web page in the system browser.
 */
using GALDALIA.BEM.FileTransfer.Enums;
using GALDALIA.BEM.FileTransfer.Helper;
using GALDALIA.BEM.FileTransfer.Models;
using GALDALIA.BEM.FileTransfer.Services;
using ElectronNET.API;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GALDALIA.BEM.FileTransfer.Controllers
{
    [Route("actions/[controller]")]
    [ApiController]
    public class UIActionsController : ControllerBase
    {
        private readonly IChangesTracker _changesTracker;
        private readonly ILogger<UIActionsController> _logger;
        private readonly IEmbeddedDb _embeddedDb;
        private readonly BackgroundWorkerQueue _backgroundWorkerQueue;
        private readonly IDocumentDownloader _documentDownloader;
        private readonly IAuthenticationService _authenticationService;
        private readonly MessageHubs _hubs;

        public UIActionsController(
            IChangesTracker changesTracker,
            ILogger<UIActionsController> logger,
            IEmbeddedDb embeddedDb,
            BackgroundWorkerQueue backgroundWorkerQueue,
            IDocumentDownloader documentDownloader,
            IAuthenticationService authenticationService,
            MessageHubs hubs)
        {
            _logger = logger;
            _embeddedDb = embeddedDb;
            _changesTracker = changesTracker;
            _backgroundWorkerQueue = backgroundWorkerQueue;
            _documentDownloader = documentDownloader;
            _authenticationService = authenticationService;
            _hubs = hubs;
        }

        [HttpGet("scanchanges")]
        public IActionResult ScanChanges()
        {
            // The two log lines mark when the scan is queued and when the queued work ends; the
            // HTTP response does not wait for the scan.
            _logger.LogInformation($"Starting at {DateTime.UtcNow.TimeOfDay}");

            _backgroundWorkerQueue.QueueBackgroundWorkItem(async token =>
            {
                await _changesTracker.Scan();
                _logger.LogInformation($"Done at {DateTime.UtcNow.TimeOfDay}");
            });

            return Ok();
        }


        [HttpGet("syncronize")]
        public IActionResult Syncronize()
        {
            _logger.LogInformation($"Starting at {DateTime.UtcNow.TimeOfDay}");

            _backgroundWorkerQueue.QueueBackgroundWorkItem(async token =>
            {
                await _changesTracker.Syncronize();
                _logger.LogInformation($"Done at {DateTime.UtcNow.TimeOfDay}");
            });

            return Ok();
        }

        /// <summary>
        /// Splits the folder ids into chunks of five and queues each chunk as its own work item.
        /// For example, 12 ids give three items of 5, 5 and 2 ids.
        /// </summary>
        [HttpPost("download/")]
        public async Task<IActionResult> Download(List<string> folderIds)
        {
            //split to small batches
            var folderIdBatches = folderIds.Chunk(5);

            var setting = _embeddedDb.Read<Settings>().FirstOrDefault();
            if (setting != null)
            {
                var project = _embeddedDb.Read<LocalProject>().Where(_ => _.ServerId == setting.WorkingProjectId).FirstOrDefault();
                // If there is no working project, nothing is queued and no start message is sent,
                // but the action still returns 200.
                if (project is not null)
                {

                    // DownloadStarted is sent before any batch is queued. DownloadStopped is
                    // queued as the last item, after every batch.
                    await _hubs.SendUiAction(new UiAction { ActionType = (int)ActionType.DownloadStarted });
                    foreach (var batch in folderIdBatches)
                    {
                        _backgroundWorkerQueue.QueueBackgroundWorkItem(async token =>
                        {
                            try
                            {
                                // A failing batch shows one error dialog for that batch. It does
                                // not stop the other batches or the final stop message.
                                await _documentDownloader.DownloadDocumentsAsync(batch.ToList());
                            }
                            catch (Exception)
                            {
                                var error = $"Dokumenttien latauksessa tapahtui virhe, yritä uudelleen";
                                Electron.Dialog.ShowErrorBox("Virhe latauksessa", error);
                            }
                        });
                    }
                    _backgroundWorkerQueue.QueueBackgroundWorkItem(async token =>
                    {
                        await _hubs.SendUiAction(new UiAction { ActionType = (int)ActionType.DownloadStopped });
                    });
                }
            }
            return Ok();
        }

        [HttpGet("settings")]
        public IActionResult Settings()
        {
            // Returns only the project name and root folder of the working project. The answer is
            // 404 when there are no settings or no matching local project.
            var settings = _embeddedDb.Read<Settings>();
            var setting = settings.FirstOrDefault();
            if (setting != null)
            {
                var project = _embeddedDb.Read<LocalProject>().Where(_ => _.ServerId == setting.WorkingProjectId).FirstOrDefault();
                if (project is not null)
                {
                    var sm = new SettingsModel
                    {
                        ProjectName = project.Name,
                        RootFolder = project.RootFolder
                    };
                    return Ok(sm);
                }
            }
            return NotFound();
        }

        [HttpGet("clearsettings")]
        public IActionResult ClearSettings()
        {
            // Removes only Settings records; projects, folders and documents stay. Until settings
            // are stored again, the folder list, downloads and settings find no working project.
            _embeddedDb.DeleteCollectionContents<Settings>();
            return Ok();
        }

        [HttpGet("clearlocaldata")]
        public async Task<IActionResult> ClearLocalData()
        {
            await _authenticationService.ClearLocalData();
            return Ok();
        }

        [HttpGet("opendocumentcard/{docguid}")]
        public IActionResult OpenDocumentCard(string docguid)
        {
            // Guid.Parse throws on a malformed id. An unknown id, or a document with no BemUrl,
            // gives 200 with nothing opened.
            var guid = Guid.Parse(docguid);
            var localDoc = _embeddedDb.Read<LocalDoc>().Where(_ => _.ID == guid).FirstOrDefault();

            var url = localDoc?.BemUrl;
            try
            {
                if (url != null)
                {
                    // In .NET Core UseShellExecute defaults to false, so starting a URL directly
                    // fails and control moves to the catch. The catch opens the URL in a way that
                    // depends on the platform, and shows an error dialog on any other platform.
                    Process.Start(url);
                }
            }
            catch
            {
                if (url != null)
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    }
                    else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        Process.Start("xdg-open", url);
                    }
                    else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    {
                        Process.Start("open", url);
                    }
                    else
                    {
                        Electron.Dialog.ShowErrorBox("Virhe", "Selaimen avaus epäonnistui");
                    }
                }
            }
            return Ok();
        }
    }
}
