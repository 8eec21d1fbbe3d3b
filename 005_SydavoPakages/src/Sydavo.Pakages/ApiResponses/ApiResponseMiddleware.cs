/*
 * Pipeline step that turns any AppException thrown further down into a JSON error response
 * carrying the exception's status code, its message and its validation errors.
 */
using Sydavo.Pakages.Exceptions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Sydavo.Pakages.ApiResponses;

public static class ApiResponseMiddleware
{
    /// <summary>
    /// Each application exception answers with its status code and its message.
    /// </summary>
    public static IApplicationBuilder UseAPIResponseMiddleware(this IApplicationBuilder app)
        => app.Use(async (context, next) =>
        {
            try
            {
                await next();
            }
            catch (AppException exception) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = (int)exception.StatusCode;
                // The body carries Message and Errors; Errors is an empty list when none were
                // given.
                await context.Response.WriteAsJsonAsync(new { exception.Message, exception.Errors });
            }
        });
}
