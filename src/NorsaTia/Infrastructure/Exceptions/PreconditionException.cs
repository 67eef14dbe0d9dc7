/*
 * Signals a broken precondition; the exception middleware answers it with 400.
 */
namespace NorsaTia.Infrastructure.Exceptions;

public class PreconditionException : Exception
{
    public PreconditionException(string message) : base(message)
    {
    }
}
