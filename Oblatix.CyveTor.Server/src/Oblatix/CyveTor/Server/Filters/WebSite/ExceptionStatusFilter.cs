using Oblatix.CyveTor.Shared;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Oblatix.CyveTor.Server.Filters.WebSite;

/// <summary>
/// Answers the exceptions that say what was wrong with the request: not found 404, not valid 400,
/// not allowed 403.
/// </summary>
public class ExceptionStatusFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        int? status = context.Exception switch
        {
            NotFoundException => StatusCodes.Status404NotFound,
            OperationValidationException or ArgumentValidationException or ArgumentException => StatusCodes.Status400BadRequest,
            UnauthorizedAccessException => StatusCodes.Status403Forbidden,
            _ => null
        };
        if (status is { } code)
            context.Result = new ObjectResult(new { error = context.Exception.Message }) { StatusCode = code };
    }
}
