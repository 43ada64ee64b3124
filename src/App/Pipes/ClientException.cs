/*
 * Base exception for client-side errors, carrying only a message.
 */
namespace App.Pipes;

internal class ClientException : Exception
{
    public ClientException(string message)
        : base(message) { }
}
