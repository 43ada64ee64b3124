/*
 * Declares the three connection states a beacon link can be in.
 */
using System.Net.Http;
using System.Net.Sockets;

namespace Dornefen.Windows;

public enum BeaconState { Disconnected, Connecting, Connected }
