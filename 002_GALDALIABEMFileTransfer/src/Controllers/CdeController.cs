/*
 * Exposes HTTP actions that call the remote API through IApiClient and drive Electron dialogs on
 * the desktop side. Every remote call goes through GetResponseAsync, which sends a request built
 * by the API client and returns the response only when it succeeds, or null otherwise. GetUserInfo
 * checks for a stored token first and shows any info text the server sends. CreateStructure asks
 * the user to pick a root folder, fetches the project's folder tree from the server, and hands
 * both to the local folder creator through TryCreateFolderStructure.
 */
using GALDALIA.BEM.FileTransfer.Models;
using GALDALIA.BEM.FileTransfer.Services;
using GALDALIA.OpenCDEApi.Core.Models.FileTransfer;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.AspNetCore.Mvc;
using GALDALIA.OpenCDE.Core.Models.FileTransfer;
using System.Collections.Generic;
using System.Net.Http.Json;

namespace GALDALIA.BEM.FileTransfer.Controllers
{
    [Route("actions/[controller]")]
    [ApiController]
    public class CdeController : ControllerBase
    {
        private readonly IApiClient _apiClient;
        private readonly ILogger<CdeController> _logger;
        private readonly ILocalFolderStructureCreator _localFolderStructureCreator;
        private readonly MessageHubs _hubs;
        private readonly IConfiguration _configuration;

        public CdeController(IApiClient apiClient, ILogger<CdeController> logger, ILocalFolderStructureCreator localFolderStructureCreator, MessageHubs hubs, IConfiguration configuration)
        {
            _apiClient = apiClient;
            _logger = logger;
            _localFolderStructureCreator = localFolderStructureCreator;
            _hubs = hubs;
            _configuration = configuration;
        }

        [HttpGet("userinfo")]
        public async Task<IActionResult> GetUserInfo()
        {
            // Without a stored token the server is not contacted at all, and the action answers
            // 401 at once.
            bool hasToken = await _apiClient.HasToken();

            if (!hasToken)
            {
                return Unauthorized();
            }
            string path = "/api/extensions/userinfo";

            var result = await GetResponseAsync(path);

            try
            {
                // A null result means the send gave a non-success status, and that ends in 401
                // below.
                if (result != null)
                {
                    if (result.IsSuccessStatusCode)
                    {
                        var userInfo = await result.Content.ReadFromJsonAsync<UserInfoModel>();
                        // The info text is optional: the dialog is shown only for non-blank text,
                        // and the user info is returned in either case.
                        if (userInfo != null && !string.IsNullOrWhiteSpace(userInfo.Info))
                        {
                            MessageBoxOptions options = new MessageBoxOptions(userInfo.Info)
                            {
                                Title = "Huomio"
                            };
                            await Electron.Dialog.ShowMessageBoxAsync(options);
                        }
                        return Ok(userInfo);

                    }
                    else
                    {
                        if (result.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
                        {
                            Electron.Dialog.ShowErrorBox("Luvaton käyttö", "Käyttäjällä ei ole oikeutta käyttää ohjelmaa");

                            var mainWindow = Electron.WindowManager.BrowserWindows.FirstOrDefault();
                            if (mainWindow != null)
                            {
                                await mainWindow.WebContents.Session.ClearCacheAsync();
                            }

                        }
                    }
                }
                return Unauthorized();
            }
            catch (Exception)
            {
                return Unauthorized();
            }
        }

        [HttpGet("userprojects")]
        public async Task<IActionResult> GetUserProjects()
        {
            string path = "/api/extensions/userprojects";

            var response = await GetResponseAsync(path);
            // On a null or failed response the action answers 400 with an empty list, so the
            // failure body is still an array.
            if (response != null && response.IsSuccessStatusCode)
            {
                IEnumerable<ProjectModel>? projects = await response.Content.ReadFromJsonAsync<IEnumerable<ProjectModel>>();

                return Ok(projects);
            }

            return BadRequest(new List<ProjectModel>());
        }

        /// <summary>
        /// The route token projectid binds to the projectId parameter because route values match
        /// names case-insensitively.
        /// </summary>
        [HttpGet("createstructure/{projectid}")]
        public async Task<IActionResult> CreateStructure(string projectId)
        {
            OpenDialogOptions options = new OpenDialogOptions
            {
                Title = "Valitse juurikansio",
                Message = "Valitse kansio minne projektin kansiot luodaan",
                Properties = new OpenDialogProperty[] { OpenDialogProperty.openDirectory }
            };

            // First() throws when no Electron window exists, and the picker dialog is attached to
            // the first window.
            var mainWindow = Electron.WindowManager.BrowserWindows.First();
            var result = await Electron.Dialog.ShowOpenDialogAsync(mainWindow, options);

            var rootFolder = result.FirstOrDefault();

            // When the user selects nothing, the action answers 404 before the server is called.
            if (rootFolder == null)
            {
                return NotFound();
            }

            // The project id is added to the path as given, with no encoding.
            string path = "/api/extensions/projectfolderstructure/" + projectId;
            var apiResult = await GetResponseAsync(path);

            // A null response, or a body that reads as JSON null, falls through to 500.
            if (apiResult != null)
            {
                var projectAndFolders = await apiResult.Content.ReadFromJsonAsync<ProjectFolderModel>();
                if (projectAndFolders != null)
                {
                    return await TryCreateFolderStructure(rootFolder, projectAndFolders);
                }
            }

            return StatusCode(500);
        }

        private async Task<IActionResult> TryCreateFolderStructure(string rootFolder, ProjectFolderModel projectAndFolders)
        {
            try
            {
                // Example: identifier P12 and name Bridge give "P12 Bridge". With a null or empty
                // identifier, only the name is used.
                var projectName = string.IsNullOrEmpty(projectAndFolders.Identifier) ? projectAndFolders.Name : projectAndFolders.Identifier + " " + projectAndFolders.Name;
                // The creator builds the folders under rootFolder and returns the SettingsModel
                // that becomes the 200 response body.
                SettingsModel results = _localFolderStructureCreator.CreateFolderStructure(rootFolder, projectAndFolders.Id, projectName, projectAndFolders.FileMaxSize, projectAndFolders.Folders);

                MessageBoxOptions options = new MessageBoxOptions("Kansiorakenne luotu projektille " + projectAndFolders.Name)
                {
                    Title = "Ilmoitus"
                };
                await Electron.Dialog.ShowMessageBoxAsync(options);

                return Ok(results);
            }
            catch (Exception e)
            {
                Electron.Dialog.ShowErrorBox("Virhe", e.Message);
                return NotFound();
            }
        }

        /// <summary>
        /// Gets a client and a request message from IApiClient, passing false for pathIsFull, and
        /// sends the request. It returns the response only for a success status, so callers treat
        /// null as any failure.
        /// </summary>
        private async Task<HttpResponseMessage?> GetResponseAsync(string path)
        {
            HttpClient webClient = await _apiClient.GetClient();
            HttpRequestMessage requstMessage = await _apiClient.GetRequestMessage(path, false);

            HttpResponseMessage? response = await webClient.SendAsync(requstMessage);

            if (response != null)
            {
                // A 402 from any endpoint shows a no-rights error and clears the first window's
                // session cache. The response is still discarded as unsuccessful below.
                if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
                {
                    Electron.Dialog.ShowErrorBox("Luvaton käyttö", "Käyttäjällä ei ole oikeutta käyttää ohjelmaa");

                    var mainWindow = Electron.WindowManager.BrowserWindows.FirstOrDefault();
                    if (mainWindow != null)
                    {
                        await mainWindow.WebContents.Session.ClearCacheAsync();
                    }
                }


                if (response.IsSuccessStatusCode)
                {

                    return response;
                }
            }

            return null;
        }
    }
}
