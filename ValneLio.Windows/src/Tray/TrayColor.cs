namespace ValneLio.Windows.Tray;

/// <summary>A straight-alpha 32-bit colour for the tray icon.</summary>
public readonly record struct TrayColor(byte A, byte R, byte G, byte B)
{
    /// <summary>Splits a packed <c>0xAARRGGBB</c> value into its channels.</summary>
    public static TrayColor FromArgb(uint argb) =>
        new((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>
    /// Alpha comes first, in FromArgb's packed order: FromArgb(0x99000000) prints "#99000000".
    /// </summary>
    public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
}
