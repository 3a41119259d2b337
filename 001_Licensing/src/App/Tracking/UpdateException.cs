/*
 * Exception type that carries only a message to its base.
 */
namespace App.Tracking;

public sealed class UpdateException : Exception
{
    public UpdateException(string message)
        : base(message)
    {
    }
}
