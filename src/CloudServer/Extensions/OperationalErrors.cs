/*
 * Installs an exception-handling branch that turns an unhandled exception into a JSON 500
 * response. The response carries the request's trace identifier, which is also logged and echoed
 * in the X-CGym-TraceId header so a client report can be matched to the server log. If the caller
 * has already disconnected, the branch only sets status 499 and writes no body or log entry.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CloudServer.Extensions;

public static class OperationalErrors
{
    public static IApplicationBuilder UseOperationalErrors(this IApplicationBuilder app)
        => app.UseExceptionHandler(branch => branch.Run(async context =>
        {
            if (context.RequestAborted.IsCancellationRequested)
            {
                context.Response.StatusCode = 499; // caller cancelled — not a server fault
                return;
            }
            // The feature can be absent, so the exception may be null; LogError still records the
            // message and trace id in that case.
            var exception = context.Features.Get<IExceptionHandlerFeature>()?.Error;
            var traceId = context.TraceIdentifier;
            var loggerFactory = context.RequestServices.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
            var logger = loggerFactory.CreateLogger("cGym.OperationalErrors");
            logger.LogError(exception, "Unhandled cGym request {TraceId}", traceId);
            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            context.Response.Headers["X-CGym-TraceId"] = traceId;
            // Passing RequestAborted stops writing the body if the client drops while the response
            // is being sent.
            await context.Response.WriteAsJsonAsync(new
            {
                message = "تعذر إكمال العملية. احتفظ ببياناتك وأعد المحاولة؛ استخدم رمز المتابعة عند طلب المساعدة.",
                traceId
            }, context.RequestAborted);
        }));
}
