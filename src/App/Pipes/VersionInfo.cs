/*
 * Fixed build constants (version, release channel and build code), set at compile time and never
 * changed at runtime.
 */
namespace App.Pipes;

/// <summary>
/// Build version information.
/// </summary>
internal static class VersionInfo {
    internal const string Version = "1.0.27";
    internal const string Channel = "Stable";
    internal const string BuildCode = "26M120";
}
