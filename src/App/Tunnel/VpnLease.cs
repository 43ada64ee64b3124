/*
 * Pairs a server ID and name with optional import text and a session ID.
 */
namespace App.Tunnel;
internal sealed record VpnLease(long ServerId,string ServerName,string? ImportText,string? SessionId);
