namespace ValneLio.Core.Platform;

/// <summary>
/// Physical panel size from the display's EDID — the first detailed timing
/// descriptor's image size, or failing that the basic image size given in cm.
/// Pure: no handles, no I/O.
/// </summary>
public static class EdidPhysicalSize
{
    private static readonly byte[] Header = [0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00];

    /// <summary>
    /// The panel size as read out of <paramref name="edid"/>, in mm —
    /// detailed timing descriptor first (with its 4-bit high nibbles), the
    /// basic cm field as fallback; null when the data holds neither.
    /// </summary>
    public static SizeMm? Parse(ReadOnlySpan<byte> edid)
    {
        // A base block is 128 bytes. Shorter data, or data without the fixed 8-byte header, yields
        // null.
        if (edid.Length < 128 || !edid[..8].SequenceEqual(Header))
            return null;
        // A zero pixel clock in bytes 54–55 means the first descriptor is not a timing descriptor.
        if (edid[54] != 0 || edid[55] != 0)
        {
            // Sizes are 12 bits: byte 68's upper nibble extends the width and its lower nibble
            // extends the height. Example: 66=0x58, 68=0x21 → h = 0x258 = 600 mm.
            int h = edid[66] | ((edid[68] & 0xF0) << 4);
            int v = edid[67] | ((edid[68] & 0x0F) << 8);
            if (h > 0 && v > 0) return new SizeMm(h, v);
        }
        if (edid[21] > 0 && edid[22] > 0)
            return new SizeMm(edid[21] * 10d, edid[22] * 10d);
        return null;
    }

    /// <summary>
    /// <paramref name="size"/> with its axes matching the pixel grid —
    /// unchanged when both are portrait or both are not, swapped otherwise.
    /// </summary>
    public static SizeMm Oriented(SizeMm size, int pixelWidth, int pixelHeight)
    {
        // A square pixel grid or square size counts as landscape.
        bool portraitPixels = pixelHeight > pixelWidth;
        bool portraitSize = size.Height > size.Width;
        return portraitPixels == portraitSize ? size : new SizeMm(size.Height, size.Width);
    }
}
