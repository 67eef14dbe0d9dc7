/*
 * Wraps the rest of the request pipeline and turns exceptions into a JSON error response. StatusOf
 * picks the status code. If it finds none, or the response has already started, the exception
 * propagates unchanged. Otherwise the body holds the status code, a message and an optional list
 * of errors.
 */
using System.Net;
using NorsaTia.Infrastructure.Exceptions;
using Microsoft.AspNetCore.Http;

namespace NorsaTia;

/// <summary>
/// Turns the program's exceptions into status codes, with the body the validation result factory writes.
/// </summary>
public class ExceptionMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await next(context);
        }
        catch (Exception exception) when (!context.Response.HasStarted && StatusOf(exception) is { } statusCode)
        {
            // Only identity and FluentValidation exceptions carry an error list; all other
            // exceptions send errors as null.
            var errors = exception switch
            {
                IdentityException identity => identity.ErrorMessages,
                FluentValidation.ValidationException validation => validation.Errors.Select(e => e.ErrorMessage).ToList(),
                _ => null
            };
            context.Response.StatusCode = (int)statusCode;
            // For a FluentValidation exception the first error becomes the message. For example,
            // errors ["Name is required", "Email is invalid"] give the message "Name is required".
            // Every other exception uses its own Message.
            await context.Response.WriteAsJsonAsync(new
            {
                status_code = (int)statusCode,
                message = errors?.FirstOrDefault() is { } first && exception is FluentValidation.ValidationException
                    ? first
                    : exception.Message,
                errors
            });
        }
    }

    private static HttpStatusCode? StatusOf(Exception exception) => exception switch
    {
        IdentityException identity => identity.StatusCode,
        NotFoundException => HttpStatusCode.NotFound,
        PreconditionException or ValidationException or FluentValidation.ValidationException => HttpStatusCode.BadRequest,
        _ => null
    };
}
