// Stand-in for the fixed-size UTF-16 buffers and the SliceAtNull helper CsWin32 generates for
// in-struct strings (PROCESSENTRY32W.szExeFile, DXGI_ADAPTER_DESC1.Description). The element is
// stored as ushort so the owning structs stay blittable for P/Invoke and COM.
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Windows.Win32;

[InlineArray(128)]
public struct __char_128
{
    private ushort _e0;

    [UnscopedRef]
    public readonly ReadOnlySpan<char> AsReadOnlySpan() =>
        MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<ushort, char>(ref Unsafe.AsRef(in _e0)), 128);
}

[InlineArray(260)]
public struct __char_260
{
    private ushort _e0;

    [UnscopedRef]
    public readonly ReadOnlySpan<char> AsReadOnlySpan() =>
        MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<ushort, char>(ref Unsafe.AsRef(in _e0)), 260);

    public override readonly string ToString() => AsReadOnlySpan().SliceAtNull().ToString();
}

public static class SliceAtNullExtensions
{
    /// <summary>The characters before the first null, or all of them when there is none.</summary>
    public static ReadOnlySpan<char> SliceAtNull(this ReadOnlySpan<char> value)
    {
        var length = value.IndexOf('\0');
        return length < 0 ? value : value[..length];
    }
}
