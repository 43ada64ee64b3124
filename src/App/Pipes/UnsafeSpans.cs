/*
 * Reinterprets a value's memory as another element type, either as a read-only span or as a
 * reference to one element, without copying.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace App.Pipes;

internal sealed class UnsafeSpans
{
  /// <summary>
  /// The caller must keep length and index within the size of TSource, because nothing here checks
  /// them.
  /// </summary>
  internal static ReadOnlySpan<TTarget> AsReadOnlySpan<TSource, TTarget>(
    in TSource buffer,
    int length)
  {
    return MemoryMarshal.CreateReadOnlySpan(
      in Unsafe.As<TSource, TTarget>(ref Unsafe.AsRef(in buffer)),
      length);
  }

  internal static ref TTarget ElementRef<TSource, TTarget>(ref TSource source, int index)
  {
    return ref Unsafe.Add(ref Unsafe.As<TSource, TTarget>(ref source), index);
  }
}
