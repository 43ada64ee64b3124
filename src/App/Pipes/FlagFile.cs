/*
 * Stores a single armed or released flag in a text file and replaces it atomically through a
 * uniquely named temporary file.
 */
using System;
using System.IO;
using App.Resources;

namespace App.Pipes;

internal sealed class FlagFile(string path)
{
  private readonly string _path = path;
  private readonly object _lock = new();

  public bool IsSet()
  {
    try
    {
      // Only the exact trimmed text "recovery-armed" counts as set, and a missing, unreadable or
      // differently worded file reads as not set.
      return File.Exists(_path)
             && string.Equals(File.ReadAllText(_path).Trim(), "recovery-armed", StringComparison.Ordinal);
    }
    catch (IOException)
    {
      return false;
    }
    catch (UnauthorizedAccessException)
    {
      return false;
    }
  }

  public void Set(bool armed)
  {
    string? directory = Path.GetDirectoryName(_path);
    if (string.IsNullOrWhiteSpace(directory))
    {
      throw new IOException("The Dornefen recovery state path is invalid.");
    }

    lock (_lock)
    {
      Directory.CreateDirectory(directory);
      string temporaryPath = _path + ".tmp-" + Guid.NewGuid().ToString("N") + StringTable.GetString519();

      try
      {
        File.WriteAllText(temporaryPath, armed ? "recovery-armed" : "released");
        // Moving with overwrite swaps in a complete file, so a reader never sees a half-written
        // flag.
        File.Move(temporaryPath, _path, overwrite: true);
      }
      finally
      {
        // Removes the temporary file if the write or the move failed.
        try { File.Delete(temporaryPath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
      }
    }
  }
}
