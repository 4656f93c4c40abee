/*
 * Returns the locally stored folders of the working project from the embedded database, sorted by
 * their Order value.
 */
using GALDALIA.BEM.FileTransfer.Models;
using GALDALIA.BEM.FileTransfer.Services;
using Microsoft.AspNetCore.Mvc;

namespace GALDALIA.BEM.FileTransfer.Controllers
{
    [Route("actions/[controller]")]
    [ApiController]
    public class FoldersController : ControllerBase
    {
        private readonly ILogger<FoldersController> _logger;
        private readonly IEmbeddedDb _embeddedDb;

        public FoldersController(ILogger<FoldersController> logger, IEmbeddedDb embeddedDb)
        {
            _logger = logger;
            _embeddedDb = embeddedDb;
        }

        [HttpGet("projectfolders")]
        public IActionResult FindProjectFolders()
        {
            // Only the first Settings record is used. With none stored there is no working
            // project, so the action answers 404.
            var settings = _embeddedDb.Read<Settings>().FirstOrDefault();
            if (settings == null)
            {
                return NotFound();
            }

            // A project with no folders still gets 200 with an empty list.
            var folders = _embeddedDb.Read<LocalFolder>().Where(x => x.ProjectId == settings.WorkingProjectId).OrderBy(_ => _.Order).ToList();
            return Ok(folders);
        }
    }
}
