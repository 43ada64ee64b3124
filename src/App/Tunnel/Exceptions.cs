/*
 * Defines a VPN client exception, and a parameterless subclass whose message comes from
 * LocalizedText.DS().
 */
using System;

namespace App.Tunnel {
internal class VpnException:App.Pipes.ClientException {
public VpnException(string message)
    : base(message)
{
}
}
}
namespace Errors {
internal sealed class ServiceException:App.Tunnel.VpnException {
public ServiceException()
    : base(Text2.LocalizedText.DS())
{
}
}
}
