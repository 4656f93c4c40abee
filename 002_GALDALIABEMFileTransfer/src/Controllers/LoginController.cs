/*
 * Supports the sign-in flow. One action gives the UI the configured login address. Another
 * receives the authorization redirect, passes code and state to the authentication service, and
 * answers with a fixed HTML page.
 */
using GALDALIA.BEM.FileTransfer.Helper;
using GALDALIA.BEM.FileTransfer.Services;
using ElectronNET.API;
using Microsoft.AspNetCore.Mvc;

namespace GALDALIA.BEM.FileTransfer.Controllers
{

    [ApiController]
    [Route("/actions/[controller]")]
    public class LoginController : ControllerBase
    {

        private readonly ILogger<LoginController> _logger;
        private readonly IAuthenticationService _authenticationService;
        private readonly IConfiguration _configuration;
        public LoginController(ILogger<LoginController> logger, IAuthenticationService authenticationService, IConfiguration configuration)
        {
            _logger = logger;
            _authenticationService = authenticationService;
            _configuration = configuration;
        }

        [HttpGet("loginurl")]
        public IActionResult LoginUrl()
        {
            // Reads AppSettings:LoginUrl. If the key is missing, the url property in the JSON is
            // null.
            var baseAddress = _configuration.GetSection("AppSettings").GetValue<string>("LoginUrl");
            return Ok(new { url = baseAddress });
        }

        [HttpGet("callback")]
        public async Task<IActionResult> CallbackAsync([FromQuery] string code, [FromQuery] string scope, [FromQuery] string state)
        {
            var result = await _authenticationService.Callback(code, state);
            // A failed exchange only shows a dialog. The same redirect page is returned on success
            // and failure.
            if (!result)
            {
                Electron.Dialog.ShowErrorBox("Error", "Login failed");
            }
            var html = HtmlHelper.HtmlRedirectPage;
            return Content(html, "text/html");
        }
    }
}
