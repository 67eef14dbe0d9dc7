/*
 * Signals a missing item; the exception middleware answers it with 404.
 */
namespace NorsaTia.Infrastructure.Exceptions;

public class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message)
    {
    }

    /// <summary>
    /// For example, name "User" and key 42 give "User (42) was not found."
    /// </summary>
    public NotFoundException(string name, object key) : this($"{name} ({key}) was not found.")
    {
    }
}
