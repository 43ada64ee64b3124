namespace App.Tunnel;

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Unsafe conversions for bounded native pixel and scalar views.
/// </summary>
internal sealed class MemoryHelper
{
    /// <summary>
    /// Expose a bounded native buffer as a typed read-only span.
    /// </summary>
    internal static ReadOnlySpan<TElement> AsReadOnlySpan<TSource, TElement>(
        in TSource buffer,
        int length)
        => MemoryMarshal.CreateReadOnlySpan(in Unsafe.As<TSource, TElement>(
            ref Unsafe.AsRef(in buffer)), length);

    /// <summary>
    /// Return a typed managed reference at a zero-based element offset.
    /// </summary>
    internal static ref TElement GetElementRef<TSource, TElement>(
        ref TSource source,
        int index)
        => ref Unsafe.Add(ref Unsafe.As<TSource, TElement>(ref source), index);
}
