// Stand-in for CsWin32's Windows.Win32.Foundation: the handle and value structs (HWND, HANDLE,
// HGLOBAL, HINSTANCE, HMODULE, BOOL, HRESULT, LRESULT, WPARAM, LPARAM, PCWSTR, PWSTR, RECT) and
// WIN32_ERROR, laid out exactly as the native types so they pass straight through P/Invoke.
using System.Runtime.InteropServices;

namespace Windows.Win32.Foundation;

public readonly struct HWND : IEquatable<HWND>
{
    public readonly nint Value;
    public HWND(nint value) => Value = value;
    public static HWND Null => default;
    public bool IsNull => Value == 0;
    public static explicit operator HWND(nint value) => new(value);
    public static bool operator ==(HWND left, HWND right) => left.Value == right.Value;
    public static bool operator !=(HWND left, HWND right) => left.Value != right.Value;
    public bool Equals(HWND other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is HWND other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
}

public readonly struct HANDLE
{
    public readonly nint Value;
    public HANDLE(nint value) => Value = value;
    public static explicit operator HANDLE(nint value) => new(value);
    public static HANDLE Null => default;
    public bool IsNull => Value == 0;
}

public readonly struct HGLOBAL
{
    public readonly nint Value;
    public HGLOBAL(nint value) => Value = value;
    public bool IsNull => Value == 0;
}

public readonly struct HINSTANCE
{
    public readonly nint Value;
    public HINSTANCE(nint value) => Value = value;
    public static explicit operator HINSTANCE(nint value) => new(value);
}

public readonly struct HMODULE
{
    public readonly nint Value;
    public HMODULE(nint value) => Value = value;
}

/// <summary>The Win32 4-byte boolean.</summary>
public readonly struct BOOL
{
    public readonly int Value;
    public BOOL(int value) => Value = value;
    public BOOL(bool value) => Value = value ? 1 : 0;
    public static implicit operator bool(BOOL value) => value.Value != 0;
    public static implicit operator BOOL(bool value) => new(value);
}

public readonly struct HRESULT
{
    public readonly int Value;
    public HRESULT(int value) => Value = value;
    public bool Succeeded => Value >= 0;
    public bool Failed => Value < 0;
    public HRESULT ThrowOnFailure()
    {
        Marshal.ThrowExceptionForHR(Value);
        return this;
    }
    public override string ToString() => $"0x{Value:X8}";
}

public readonly struct LRESULT
{
    public readonly nint Value;
    public LRESULT(nint value) => Value = value;
}

public readonly struct WPARAM
{
    public readonly nuint Value;
    public WPARAM(nuint value) => Value = value;
    public static implicit operator nuint(WPARAM value) => value.Value;
}

public readonly struct LPARAM
{
    public readonly nint Value;
    public LPARAM(nint value) => Value = value;
    public static implicit operator nint(LPARAM value) => value.Value;
}

/// <summary>A pointer to a constant, null-terminated UTF-16 string.</summary>
public readonly unsafe struct PCWSTR
{
    public readonly char* Value;
    public PCWSTR(char* value) => Value = value;
    public static implicit operator PCWSTR(char* value) => new(value);
}

/// <summary>A pointer to a null-terminated UTF-16 string.</summary>
public readonly unsafe struct PWSTR
{
    public readonly char* Value;
    public PWSTR(char* value) => Value = value;
    public static implicit operator PWSTR(char* value) => new(value);
}

public struct RECT
{
    public int left;
    public int top;
    public int right;
    public int bottom;
}

public enum WIN32_ERROR : uint
{
    ERROR_INSUFFICIENT_BUFFER = 122,
    ERROR_NOT_FOUND = 1168,
}

/// <summary>A property key (format id and property id), as IMMNotificationClient reports it.</summary>
public struct PROPERTYKEY
{
    public Guid fmtid;
    public uint pid;
}
