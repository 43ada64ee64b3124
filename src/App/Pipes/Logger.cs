/*
 * Appends single-line, redacted, timestamped entries to a per-user log file and returns its recent
 * tail. Write and Read share one lock, and once the file passes 1 MiB it is moved to a ".1"
 * sibling that replaces the older one. File errors never escape: Write drops the entry and Read
 * returns a status message instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using App.Resources;
using static System.Environment;

namespace App.Pipes;

internal static class Logger
{
  private const int MaxBytes = 1 * 1024 * 1024;
  private const int ReadBytes = 32 * 1024;
  private static readonly object FileLock = new();

  internal static string LogPath => Path.Combine(GetFolderPath(SpecialFolder.LocalApplicationData), "Dornefen", "service.log");

  internal static void Write(string message)
  {
    try
    {
      // Share links and the value after --password or -p, quoted or not, are masked before
      // anything reaches disk.
      var safe = Regex.Replace(message, @"vless://[^\s]+", "vless://[redacted]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
      safe = Regex.Replace(safe, @"(?i)(?<!\S)(?:--password|-p)(\s+)(?:""(?:[^""]+)""|'(?:[^']+)'|\S+)", "--password$1[redacted]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
      safe = safe.Replace('\r', ' ').Replace('\n', ' ');

      // A 500-character message becomes its first 380 characters plus an ellipsis, and because
      // line breaks are already flattened each entry stays on one line.
      if (safe.Length > 380)
      {
        safe = string.Concat(safe.AsSpan(0, 380), "…");
      }

      lock (FileLock)
      {
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
        if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxBytes)
        {
          string rotated = LogPath + ".1";
          File.Move(LogPath, rotated, overwrite: true);
        }

        File.AppendAllText(LogPath, $"{DateTimeOffset.Now:u} {safe}{NewLine}", Encoding.UTF8);
      }
    }
    catch (IOException)
    {
      // Logging must never break the caller.
    }
    catch (UnauthorizedAccessException)
    {
      // Logging must never break the caller.
    }
  }

  internal static string Read()
  {
    try
    {
      lock (FileLock)
      {
        if (!File.Exists(LogPath))
        {
          return "No Dornefen log records are available yet.";
        }

        using var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Only the last 32 KiB are read, so for a 100 KiB file the seek lands at offset 68 KiB.
        stream.Seek(-Math.Min(stream.Length, ReadBytes), SeekOrigin.End);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        string text = reader.ReadToEnd();
        int newline = text.IndexOf('\n');

        // When reading began mid-file, the first line is probably partial, so everything up to and
        // including its newline is dropped.
        if (stream.Length > ReadBytes && newline >= 0)
        {
          text = text[(newline + 1)..];
        }

        string[] lines = text.Replace(StringTable.GetString392(), "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(NewLine, lines.TakeLast(90));
      }
    }
    catch (IOException)
    {
      return "Dornefen diagnostics are temporarily unavailable.";
    }
    catch (UnauthorizedAccessException)
    {
      return "Dornefen diagnostics are unavailable for the current Windows account.";
    }
  }
}
