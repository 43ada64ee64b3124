/*
 * Tracks a persisted minimum version against the version this build supports and lets only one
 * start attempt run at a time. The constructor loads the stored minimum: a missing file means
 * none, while an unreadable or malformed one sets Minimum above the supported value and raises
 * StorageError, which blocks starting. Callers pair TryBeginStart with CompleteStart, and others
 * can await Pending in the meantime. Upgrade and Downgrade rewrite or delete the file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using App.Resources;

namespace App.Pipes;

internal sealed class VersionGate
{
  private readonly string _path;
  private readonly int _supported;
  private TaskCompletionSource? _pending;
  private bool _started;
  private bool _loadFailed;

  internal int Minimum { get; private set; }

  internal bool Required => Minimum > _supported;

  internal bool CanStart => _started && _pending is null && !Required;

  internal Task Pending => _pending?.Task ?? Task.CompletedTask;

  internal bool WasUpgraded => Minimum > 0 && !Required;

  internal bool StorageError { get; private set; }

  internal VersionGate(string path, int supported)
  {
    _path = path;
    _supported = supported;

    try
    {
      // NumberStyles.None accepts only plain digits after trimming, so a sign, a separator or a
      // value of zero counts as malformed.
      if (!int.TryParse(File.ReadAllText(path).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int minimum) || minimum <= 0)
      {
        throw new IOException(StringTable.GetString526());
      }

      Minimum = minimum;
    }
    catch (FileNotFoundException) { }
    catch (DirectoryNotFoundException) { }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      Minimum = supported + 1;
      StorageError = true;
      _loadFailed = true;
    }
  }

  internal bool TryBeginStart()
  {
    if (_pending is not null)
    {
      return false;
    }

    // Continuations run asynchronously, so code awaiting Pending does not run inside
    // CompleteStart.
    _pending = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    return true;
  }

  internal void CompleteStart()
  {
    var pending = _pending;
    _started = true;
    _pending = null;
    pending?.TrySetResult();
  }

  internal void Upgrade(int version)
  {
    // The rewrite is skipped only when the value would not grow and the last storage attempt
    // succeeded, so after a storage error the same value is written again. The stand-in minimum
    // of a file that could not be loaded is not a stored value and is replaced by version.
    if (version <= Minimum && !StorageError)
    {
      return;
    }

    Minimum = Math.Max(_loadFailed ? 0 : Minimum, version);
    string temporaryPath = _path + StringTable.GetString519();

    try
    {
      Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
      using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
      {
        stream.Write(Encoding.ASCII.GetBytes(Minimum.ToString(CultureInfo.InvariantCulture)));
        stream.Flush(true);
      }

      File.Move(temporaryPath, _path, overwrite: true);
      StorageError = false;
      _loadFailed = false;
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      StorageError = true;
      if (_loadFailed) Minimum = _supported + 1;
    }
  }

  internal void Downgrade()
  {
    if (!WasUpgraded)
    {
      return;
    }

    try
    {
      File.Delete(_path);
      Minimum = 0;
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      StorageError = true;
    }
  }

  /// <summary>
  /// &amp;&amp; binds tighter than ||, so required=false, storageError=true and failClosed=false
  /// give false.
  /// </summary>
  internal static bool IsBlocked(bool required, bool storageError, bool failClosed)
    => required || storageError && failClosed;
}
