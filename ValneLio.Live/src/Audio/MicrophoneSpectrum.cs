using System;
using System.Collections.Generic;
using System.Linq;

namespace ValneLio.Live.Audio;

/// <summary>
/// The spectrum behind the microphone test's vertical bar: 16 log-spaced bands from 150 Hz to
/// 4 kHz, estimated with the Goertzel algorithm, then mirrored vertically to fill a 32-segment
/// bar.
/// </summary>
/// <remarks>
/// <para>
/// Each band is measured on its own with the Goertzel algorithm, which at 16 bands costs one
/// multiply-add per sample per band.
/// </para>
/// <para>
/// Vertical mirror: the two halves meet at the horizontal midpoint and are symmetric about it.
/// <see cref="Bars"/> therefore places band <c>i</c> at both <c>[15 - i]</c> and <c>[16 + i]</c>.
/// </para>
/// </remarks>
public static class MicrophoneSpectrum
{
    /// <summary>How many bands the spectrum is measured at.</summary>
    public const int BandCount = 16;

    /// <summary>
    /// The centre frequency of each band, from 150 Hz up to 4 kHz, spaced by an equal ratio
    /// from one band to the next.
    /// </summary>
    public static IReadOnlyList<double> Frequencies { get; } = Enumerable.Range(0, BandCount)
        .Select(i => 150.0 * Math.Pow(4000.0 / 150.0, i / (double)(BandCount - 1))).ToArray();

    /// <summary>
    /// The level at each of the 16 <see cref="Frequencies"/>, converted to dBFS and scaled into
    /// a 0–1 fill: -70 dBFS and below is empty, -15 dBFS and above is full.
    /// </summary>
    public static float[] Bands(ReadOnlySpan<float> samples, double sampleRate = MicrophoneTestAnalysis.SampleRate)
    {
        var bands = new float[BandCount];
        var n = samples.Length;
        // With no samples, every band stays at 0 and the division by n below is never reached.
        if (n == 0) return bands;

        for (var k = 0; k < BandCount; k++)
        {
            // The Goertzel coefficient 2·cos(2πf/fs) is about 1.9965 at 150 Hz and 16 kHz.
            var coeff = (float)(2 * Math.Cos(2 * Math.PI * Frequencies[k] / sampleRate));
            float s0 = 0, s1 = 0;
            foreach (var x in samples)
            {
                var s = x + (coeff * s0) - s1;
                s1 = s0;
                s0 = s;
            }

            // This is the squared magnitude from the final two states. Rounding can push it a hair
            // below zero, where Sqrt would give NaN.
            var energy = MathF.Max(0, (s0 * s0) + (s1 * s1) - (coeff * s0 * s1));
            // Scaling by 2/n reads a steady sine at the band frequency as roughly its amplitude,
            // whatever the recording length.
            var rms = 2 * MathF.Sqrt(energy) / n;
            var db = 20f * MathF.Log10(MathF.Max(rms, 1e-7f));
            // -70 dBFS maps to 0, -15 to 1, and -42.5 to 0.5.
            bands[k] = (float)MicrophoneTestAnalysis.Clamp((db + 70.0) / 55.0);
        }

        return bands;
    }

    /// <summary>
    /// The spectrum as a 32-segment vertical bar, mirrored about its horizontal midpoint
    /// (<c>bars[15 - i] == bars[16 + i]</c>), so each of the 16 bands appears once in each half.
    /// </summary>
    public static float[] Bars(ReadOnlySpan<float> samples)
    {
        var bands = Bands(samples);
        var doubled = new float[BandCount * 2];
        for (var i = 0; i < BandCount; i++)
        {
            // Band 0 (150 Hz) lands at 15 and 16, beside the midpoint. Band 15 (4 kHz) lands at 0
            // and 31, the ends.
            doubled[15 - i] = bands[i];
            doubled[16 + i] = bands[i];
        }

        return doubled;
    }
}
