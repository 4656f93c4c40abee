/*
 * Action filter that turns an exception thrown by a controller action into a 500 response. Before
 * that, it shows an error dialog and logs the exception, its message, stack trace and inner
 * exception. Setting ExceptionHandled stops the exception from spreading further.
 */
using ElectronNET.API;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace GALDALIA.BEM.FileTransfer.Filters;

public class ExceptionFilter : IActionFilter, IOrderedFilter
{
    private readonly ILogger<ExceptionFilter> _logger;

    public int Order { get; } = int.MaxValue - 10;

    public ExceptionFilter(ILogger<ExceptionFilter> logger)
    {
        _logger = logger;
    }

    public void OnActionExecuting(ActionExecutingContext context)
    {
    }

    public void OnActionExecuted(ActionExecutedContext context)
    {
        Exception? ex = context.Exception;

        if (ex != null)
        {
            Electron.Dialog.ShowErrorBox("Virhe sovelluksessa", "Toiminnossa tapahtui odottamaton virhe");
            _logger.LogError(ex.ToString());
            _logger.LogError(ex.Message);
            _logger.LogError(ex.StackTrace);
            _logger.LogError(ex?.InnerException?.ToString());

            // The response body is the inner exception, or null when there is none.
            context.Result = new ObjectResult(ex?.InnerException) { StatusCode = 500 };
            context.ExceptionHandled = true; // mark the exception as handled

        }
    }
}
