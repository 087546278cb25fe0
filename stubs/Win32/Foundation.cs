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
    public static implicit operator nint(HWND value) => value.Value;
    public static bool operator ==(HWND left, HWND right) => left.Value == right.Value;
    public static bool operator !=(HWND left, HWND right) => left.Value != right.Value;
    public bool Equals(HWND other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is HWND other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
}

public readonly struct HANDLE : IEquatable<HANDLE>
{
    public readonly nint Value;
    public HANDLE(nint value) => Value = value;
    public static HANDLE Null => default;
    public static HANDLE INVALID_HANDLE_VALUE => new(-1);
    public bool IsNull => Value == 0;
    public static explicit operator HANDLE(nint value) => new(value);
    public static implicit operator nint(HANDLE value) => value.Value;
    public static bool operator ==(HANDLE left, HANDLE right) => left.Value == right.Value;
    public static bool operator !=(HANDLE left, HANDLE right) => left.Value != right.Value;
    public bool Equals(HANDLE other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is HANDLE other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
}

public readonly struct HGLOBAL
{
    public readonly nint Value;
    public HGLOBAL(nint value) => Value = value;
    public static HGLOBAL Null => default;
    public bool IsNull => Value == 0;
    public static explicit operator HGLOBAL(nint value) => new(value);
    public static implicit operator nint(HGLOBAL value) => value.Value;
}

public readonly struct HINSTANCE
{
    public readonly nint Value;
    public HINSTANCE(nint value) => Value = value;
    public static HINSTANCE Null => default;
    public bool IsNull => Value == 0;
    public static explicit operator HINSTANCE(nint value) => new(value);
    public static implicit operator nint(HINSTANCE value) => value.Value;
    public static implicit operator HMODULE(HINSTANCE value) => new(value.Value);
}

public readonly struct HMODULE
{
    public readonly nint Value;
    public HMODULE(nint value) => Value = value;
    public static HMODULE Null => default;
    public bool IsNull => Value == 0;
    public static explicit operator HMODULE(nint value) => new(value);
    public static implicit operator nint(HMODULE value) => value.Value;
}

/// <summary>The Win32 4-byte boolean.</summary>
public readonly struct BOOL
{
    public readonly int Value;
    public BOOL(int value) => Value = value;
    public BOOL(bool value) => Value = value ? 1 : 0;
    public static implicit operator bool(BOOL value) => value.Value != 0;
    public static implicit operator BOOL(bool value) => new(value);
    public static explicit operator BOOL(int value) => new(value);
}

public readonly struct HRESULT
{
    public readonly int Value;
    public HRESULT(int value) => Value = value;
    public static readonly HRESULT S_OK = new(0);
    public static readonly HRESULT S_FALSE = new(1);
    public bool Succeeded => Value >= 0;
    public bool Failed => Value < 0;
    public static implicit operator int(HRESULT value) => value.Value;
    public static explicit operator HRESULT(int value) => new(value);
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
    public static implicit operator nint(LRESULT value) => value.Value;
    public static explicit operator LRESULT(nint value) => new(value);
}

public readonly struct WPARAM
{
    public readonly nuint Value;
    public WPARAM(nuint value) => Value = value;
    public static implicit operator nuint(WPARAM value) => value.Value;
    public static implicit operator WPARAM(nuint value) => new(value);
}

public readonly struct LPARAM
{
    public readonly nint Value;
    public LPARAM(nint value) => Value = value;
    public static implicit operator nint(LPARAM value) => value.Value;
    public static implicit operator LPARAM(nint value) => new(value);
}

/// <summary>A pointer to a constant, null-terminated UTF-16 string.</summary>
public readonly unsafe struct PCWSTR
{
    public readonly char* Value;
    public PCWSTR(char* value) => Value = value;
    public static implicit operator PCWSTR(char* value) => new(value);
    public static implicit operator char*(PCWSTR value) => value.Value;
    public override string? ToString() => Value is null ? null : new string(Value);
}

/// <summary>A pointer to a null-terminated UTF-16 string.</summary>
public readonly unsafe struct PWSTR
{
    public readonly char* Value;
    public PWSTR(char* value) => Value = value;
    public static implicit operator PWSTR(char* value) => new(value);
    public static implicit operator char*(PWSTR value) => value.Value;
    public static implicit operator PCWSTR(PWSTR value) => new(value.Value);
    public override string? ToString() => Value is null ? null : new string(Value);
}

public struct RECT
{
    public int left;
    public int top;
    public int right;
    public int bottom;
    public RECT(int left, int top, int right, int bottom)
    {
        this.left = left;
        this.top = top;
        this.right = right;
        this.bottom = bottom;
    }
    public readonly int Width => right - left;
    public readonly int Height => bottom - top;
}

public enum WIN32_ERROR : uint
{
    NO_ERROR = 0,
    ERROR_SUCCESS = 0,
    ERROR_FILE_NOT_FOUND = 2,
    ERROR_ACCESS_DENIED = 5,
    ERROR_INSUFFICIENT_BUFFER = 122,
    ERROR_ALREADY_EXISTS = 183,
    ERROR_NOT_FOUND = 1168,
    ERROR_CLASS_ALREADY_EXISTS = 1410,
    ERROR_HOTKEY_ALREADY_REGISTERED = 1409,
}

/// <summary>A property key (format id and property id), as IMMNotificationClient reports it.</summary>
public struct PROPERTYKEY
{
    public Guid fmtid;
    public uint pid;
}
