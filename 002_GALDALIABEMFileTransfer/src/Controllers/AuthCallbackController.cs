using Microsoft.AspNetCore.Mvc;

namespace GALDALIA.BEM.FileTransfer.Controllers
{
    public class AuthCallbackController : Controller
    {
        public IActionResult Index()
        {
            return View();
        }
    }
}
