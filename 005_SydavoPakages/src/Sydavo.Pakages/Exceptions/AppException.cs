/*
 * Exception hierarchy that carries an HTTP status code and field errors, which
 * ApiResponseMiddleware writes out as the response.
 */
using System.Net;
using Sydavo.Pakages.ApiResponses;

namespace Sydavo.Pakages.Exceptions;

public abstract class AppException : Exception
{
    protected AppException(HttpStatusCode statusCode, string message, List<ValidationError>? errors = null)
        : base(message)
    {
        StatusCode = statusCode;
        // Errors is never null, so responses always include a list.
        Errors = errors ?? new();
    }

    public HttpStatusCode StatusCode { get; }

    public List<ValidationError> Errors { get; }
}

public class BadRequestException : AppException
{
    public BadRequestException(string message = "درخواست نامعتبر است...")
        : base(HttpStatusCode.BadRequest, message) { }

    /// <summary>
    /// Reads the HTTP content synchronously and uses its text as the message.
    /// </summary>
    public BadRequestException(HttpContent content)
        : this(content.ReadAsStringAsync().GetAwaiter().GetResult()) { }
}

public class UnauthorizedException : AppException
{
    public UnauthorizedException(string message = ResponseMessageId.LoginRequired)
        : base(HttpStatusCode.Unauthorized, message) { }
}

public class ForbiddenException : AppException
{
    public ForbiddenException(string message) : base(HttpStatusCode.Forbidden, message) { }
}

public class NotFoundException : AppException
{
    public NotFoundException(string message = "پیدا نشد...") : base(HttpStatusCode.NotFound, message) { }
}

public class ConflictException : AppException
{
    public ConflictException(string message) : base(HttpStatusCode.Conflict, message) { }
}

public class FailedDependencyException : AppException
{
    /// <summary>
    /// Maps to status 424, and it is the only subclass here that passes validation errors.
    /// </summary>
    public FailedDependencyException(string message, List<ValidationError> errors)
        : base(HttpStatusCode.FailedDependency, message, errors) { }
}
