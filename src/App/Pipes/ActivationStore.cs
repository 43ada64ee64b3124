/*
 * Keeps the activation code that the licence server accepted, in one file beside the app's other
 * state under LocalApplicationData\Dornefen. Save replaces the file through a temporary sibling, so
 * a reader never sees half a code.
 */
using System.IO;
using App.Resources;

namespace App.Pipes;

internal static class ActivationStore
{
    private static readonly string StorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dornefen", "activation-code.txt");

    /// <summary>The saved code, or null when none is saved.</summary>
    public static string? Load() => File.Exists(StorePath) ? File.ReadAllText(StorePath).Trim() : null;

    public static void Save(string code)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        string temporaryPath = StorePath + StringTable.GetString519();
        File.WriteAllText(temporaryPath, code);
        File.Move(temporaryPath, StorePath, overwrite: true);
    }
}
