namespace Dornefen.Windows;

/// <summary>
/// Connection status values; default(BeaconState) is Disconnected, the first member.
/// </summary>
public enum BeaconState { Disconnected, Connecting, Connected }
