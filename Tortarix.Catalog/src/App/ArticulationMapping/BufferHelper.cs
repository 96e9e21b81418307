/*
 * Reinterprets a value's storage as elements of another type without copying, through
 * MemoryMarshal and Unsafe; neither method checks bounds, so length and index must stay within the
 * buffer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace App.ArticulationMapping;

internal sealed class BufferHelper
{
    internal static ReadOnlySpan<TTo> AsReadOnlySpan<TFrom, TTo>(in TFrom buffer, int length)
    {
        return MemoryMarshal.CreateReadOnlySpan(
            ref Unsafe.As<TFrom, TTo>(ref Unsafe.AsRef(in buffer)),
            length
        );
    }

    internal static ref TTo GetElementRef<TFrom, TTo>(ref TFrom buffer, int index)
    {
        return ref Unsafe.Add(
            ref Unsafe.As<TFrom, TTo>(
                ref buffer
            ),
            index
        );
    }
}
