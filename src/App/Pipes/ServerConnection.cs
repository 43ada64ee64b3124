/*
 * Immutable record holding a server's id, name, import text and session id.
 */
namespace App.Pipes;

internal sealed record ServerConnection(
    long ServerId,
    string ServerName,
    string ImportText,
    string SessionId);
