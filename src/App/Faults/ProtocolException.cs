/*
 * Client exception with a fixed message rejecting an unsupported server version.
 */
using App.Pipes;

namespace App.Faults;

internal sealed class ProtocolException : ClientException
{
    public ProtocolException()
        : base("Поддерживаются только сервера на версии 1.21.11.") { }
}
