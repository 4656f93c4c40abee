/*
 * Returns the default view for the controller route and does nothing else.
 */
using Microsoft.AspNetCore.Mvc;

namespace GALDALIA.BEM.FileTransfer.Controllers
{
    [Route("[controller]")]
    public class AuthCallbackController : Controller
    {
        public IActionResult Index()
        {
            return View();
        }
    }
}
