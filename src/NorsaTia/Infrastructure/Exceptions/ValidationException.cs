/*
 * The program's own validation failure, also answered with 400 by the middleware.
 */
namespace NorsaTia.Infrastructure.Exceptions;

public class ValidationException : Exception
{
    public ValidationException(string message) : base(message)
    {
    }
}
