using System;
using System.Collections.Generic;
using System.Linq;

namespace ValneLio.Live.Audio;

/// <summary>One of the small meters the test shows.</summary>
/// <param name="Label">"Loudness", "Background noise" or "Clipping".</param>
/// <param name="Value">The short word under the meter: "Good", "Some", "High" and so on.</param>
/// <param name="Rating">How it rates, which sets its colour.</param>
/// <param name="Position">Where the reading falls along the meter, from 0–1.</param>
/// <param name="Zones">The coloured regions of this meter, from 0–1.</param>
public sealed record MicrophoneMeter(
    string Label,
    string Value,
    MicrophoneTestRating Rating,
    double Position,
    IReadOnlyList<MicrophoneMeterZone> Zones);

/// <summary>
/// What the test decides about the microphone it just heard.
/// </summary>
/// <param name="Overall">The worst of the readings, which also sets the headline colour.</param>
/// <param name="Title">The headline, e.g. "Sounds good" or "Hard to hear you".</param>
/// <param name="Advice">One plain sentence of next steps.</param>
/// <param name="Meters">The three readings behind the headline.</param>
/// <param name="HeardSound">
/// Whether anything was heard at all. When it is false the meters are still filled in from
/// whatever was recorded.
/// </param>
public sealed record MicrophoneTestResult(
    MicrophoneTestRating Overall,
    string Title,
    string Advice,
    IReadOnlyList<MicrophoneMeter> Meters,
    bool HeardSound);

/// <summary>
/// Turns the sound captured during the microphone test into the figures it shows: a loudness
/// reading, a measure of background noise and a proportion of clipped samples.
/// </summary>
/// <remarks>
/// <para>
/// Loudness and background noise are never the mean of the whole recording, which would mix the
/// times the user spoke with the times she was listening. They are read instead from
/// 320-sample frames (0.02 s at 16 kHz): the 90th percentile of frame level stands for the
/// speech, the 10th for the quietest stretches.
/// </para>
/// <para>
/// Clipping is the share of samples at or beyond almost full scale, banded by how much of the
/// recording they make up.
/// </para>
/// <para>
/// Every threshold below is an assumption of this design.
/// </para>
/// </remarks>
public static class MicrophoneTestAnalysis
{
    /// <summary>The sample rate the rest of the app captures at, which this analysis assumes.</summary>
    public const double SampleRate = 16000.0;

    /// <summary>The frame the readings below are taken over: 0.02 s at 16 kHz.</summary>
    public const int FrameLength = 320;

    // --- Loudness, in dBFS per frame.

    /// <summary>The 90th-percentile frame level, in dBFS, judged "Good".</summary>
    public const float LoudGood = -30f;

    /// <summary>The frame level judged "Okay".</summary>
    public const float LoudOkay = -40f;

    // --- Background noise, in dBFS per frame.
    //
    // Loudness is "how hard is your voice" (Good when it is loud enough); background noise is
    // "how hard is your _silence_" (Good when the room is quiet).

    /// <summary>The 10th-percentile frame level, in dBFS, below which background noise is judged "Good".</summary>
    public const float NoiseGood = -55f;

    /// <summary>The 10th-percentile frame level below which it is judged "Okay".</summary>
    public const float NoiseOkay = -45f;

    // --- The clipped proportion of the recording, as a fraction.

    /// <summary>The clipped proportion below which clipping is judged "Good".</summary>
    public const double ClipGood = 1e-3;

    /// <summary>The clipped proportion below which clipping is judged "Okay".</summary>
    public const double ClipOkay = 1e-2;

    // --- When the user never did speak.

    /// <summary>
    /// The 90th-percentile frame level, in dBFS, below which nothing is judged to have been
    /// heard at all.
    /// </summary>
    public const float SilentSpeech = -65f;

    // --- Clipping.

    /// <summary>
    /// The absolute sample value taken as almost full scale, for samples already scaled into ±1.
    /// </summary>
    public const float ClipSample = 0.99f;

    /// <summary>The label of the loudness meter.</summary>
    public const string LoudnessLabel = "Loudness";

    /// <summary>The label of the background noise meter.</summary>
    public const string NoiseLabel = "Background noise";

    /// <summary>The label of the clipping meter.</summary>
    public const string ClippingLabel = "Clipping";

    /// <summary>
    /// The RMS of every <see cref="FrameLength"/>-sample frame in <paramref name="samples"/>, in
    /// dBFS. A final part-frame is dropped rather than padded.
    /// </summary>
    /// <remarks>
    /// The frames are consecutive, so the recording's most recent frame is the last element. The
    /// dB conversion is 20·log10 of the RMS, with a 1e-7 floor before the log.
    /// </remarks>
    public static float[] FrameLevels(ReadOnlySpan<float> samples)
    {
        // Integer division drops a trailing part-frame: 1000 samples give 3 frames and the last 40
        // samples are never measured. Fewer than 320 samples give no frames at all.
        var frames = new float[samples.Length / FrameLength];
        for (var frame = 0; frame < frames.Length; frame++)
        {
            var sum = 0f;
            var start = frame * FrameLength;
            for (var v = start; v < start + FrameLength; v++) sum += samples[v] * samples[v];
            // A full-scale sine has an RMS of about 0.707, which reads as about -3 dBFS.
            var rms = MathF.Sqrt(sum / FrameLength);
            // The 1e-7 floor keeps Log10 away from zero, so an all-zero frame reads -140 dBFS
            // rather than negative infinity.
            frames[frame] = 20f * MathF.Log10(MathF.Max(rms, 1e-7f));
        }
        return frames;
    }

    /// <summary>
    /// How many samples in <paramref name="samples"/> are at or beyond <see cref="ClipSample"/>
    /// in absolute value.
    /// </summary>
    public static int ClippedCount(ReadOnlySpan<float> samples)
    {
        var clipped = 0;
        // The comparison is inclusive, so a sample of exactly 0.99 counts as clipped. Negative
        // peaks count through the absolute value.
        foreach (var sample in samples)
            if (MathF.Abs(sample) >= ClipSample) clipped++;
        return clipped;
    }

    /// <summary>
    /// The value at proportion <paramref name="p"/> of the way through <paramref name="values"/>
    /// once sorted ascending, rounding to the nearest element: 0.0 is the minimum, 1.0 the
    /// maximum, 0.9 the 90th percentile. Nearest rather than interpolated, so a reading is
    /// always one the recording actually contained. An empty list reads as -120 dBFS.
    /// </summary>
    public static float Percentile(IReadOnlyList<float> values, double p)
    {
        // -120 dBFS sits below SilentSpeech and clamps both the loudness and noise positions to 0.
        if (values.Count == 0) return -120f;
        // This sorts a copy, so the caller's frames keep their oldest-first order.
        var sorted = values.ToArray();
        Array.Sort(sorted);
        // Nearest-rank index: with 50 frames, p 0.9 gives round(44.1) = 44 and p 0.1 gives
        // round(4.9) = 5. AwayFromZero sends an exact .5 upward.
        return sorted[(int)Math.Round((sorted.Length - 1) * p, MidpointRounding.AwayFromZero)];
    }

    /// <summary>Rates <paramref name="samples"/>, having measured its frames and its clipping first.</summary>
    public static MicrophoneTestResult Rate(ReadOnlySpan<float> samples)
        => Rate(FrameLevels(samples), ClippedCount(samples), samples.Length);

    /// <summary>
    /// Rates the three readings and builds the headline.
    /// </summary>
    /// <param name="frameLevels">
    /// The recording in <see cref="FrameLength"/>-sample frames, oldest first. It can be empty.
    /// </param>
    /// <param name="clipped">How many samples were at or beyond <see cref="ClipSample"/>.</param>
    /// <param name="total">How many samples the recording holds, which clipping is measured against.</param>
    public static MicrophoneTestResult Rate(IReadOnlyList<float> frameLevels, int clipped, int total)
    {
        // Both readings come from the same frames. The loud end stands for speech and the quiet
        // end for the room between words. With a single frame, both are that frame.
        var loud = Percentile(frameLevels, 0.9);
        var noise = Percentile(frameLevels, 0.1);
        // A zero total would divide by zero, so it reads as no clipping instead. Clipping counts
        // every sample, including the trailing part-frame that the frame levels dropped.
        var clip = total > 0 ? (double)clipped / total : 0.0;

        // Loudness rates at or above each threshold, inclusive: exactly -30 dBFS is Good and
        // exactly -40 is Okay. On the meter, -40 and -30 sit at 0.333 and 0.5.
        var loudRating = loud >= LoudGood ? MicrophoneTestRating.Good
                       : loud >= LoudOkay ? MicrophoneTestRating.Okay
                       : MicrophoneTestRating.Poor;
        // Noise runs the other way and is strict: exactly -55 dBFS is already Okay and exactly -45
        // is Poor. Its zone edges fall at 0.417 and 0.583.
        var noiseRating = noise < NoiseGood ? MicrophoneTestRating.Good
                        : noise < NoiseOkay ? MicrophoneTestRating.Okay
                        : MicrophoneTestRating.Poor;
        // Clipping is strict like noise: 1 clipped sample in 1000 is Okay and 1 in 100 is Poor.
        // The square-root scale puts those edges at 0.224 and 0.707.
        var clipRating = clip < ClipGood ? MicrophoneTestRating.Good
                       : clip < ClipOkay ? MicrophoneTestRating.Okay
                       : MicrophoneTestRating.Poor;

        // The colour zones are in screen order, left to right.
        var meters = new[]
        {
            new MicrophoneMeter(
                LoudnessLabel,
                Word(loudRating, "Good", "Quiet", "Too quiet"),
                loudRating,
                LoudnessPosition(loud),
                new[]
                {
                    new MicrophoneMeterZone(MicrophoneTestRating.Poor, 0, LoudnessPosition(LoudOkay)),
                    new MicrophoneMeterZone(
                        MicrophoneTestRating.Okay,
                        LoudnessPosition(LoudOkay),
                        LoudnessPosition(LoudGood)),
                    new MicrophoneMeterZone(MicrophoneTestRating.Good, LoudnessPosition(LoudGood), 1),
                }),
            new MicrophoneMeter(
                NoiseLabel,
                Word(noiseRating, "Low", "Some", "High"),
                noiseRating,
                NoisePosition(noise),
                new[]
                {
                    new MicrophoneMeterZone(MicrophoneTestRating.Good, 0, NoisePosition(NoiseGood)),
                    new MicrophoneMeterZone(
                        MicrophoneTestRating.Okay,
                        NoisePosition(NoiseGood),
                        NoisePosition(NoiseOkay)),
                    new MicrophoneMeterZone(MicrophoneTestRating.Poor, NoisePosition(NoiseOkay), 1),
                }),
            new MicrophoneMeter(
                ClippingLabel,
                Word(clipRating, "None", "Some", "Often"),
                clipRating,
                ClipPosition(clip),
                new[]
                {
                    new MicrophoneMeterZone(MicrophoneTestRating.Good, 0, ClipPosition(ClipGood)),
                    new MicrophoneMeterZone(
                        MicrophoneTestRating.Okay,
                        ClipPosition(ClipGood),
                        ClipPosition(ClipOkay)),
                    new MicrophoneMeterZone(MicrophoneTestRating.Poor, ClipPosition(ClipOkay), 1),
                }),
        };

        // No frame at all, or even the loud end of the recording below SilentSpeech, means
        // nothing was heard.
        if (frameLevels.Count == 0 || loud < SilentSpeech)
        {
            // The meters are built before this check, so a silent result still carries them. The
            // headline is Poor whatever the three ratings were.
            return new MicrophoneTestResult(
                MicrophoneTestRating.Poor,
                "No sound reached ValneLio",
                "Check that the right microphone is chosen and isn’t muted, then test again.",
                meters,
                HeardSound: false);
        }

        var overall = MicrophoneTestRatings.Worst(loudRating, MicrophoneTestRatings.Worst(noiseRating, clipRating));
        // The advice names the first reading whose rating equals overall, with loudness checked
        // before noise. When loudness and noise are both Poor, the user is told to speak up.
        // Anything left falls to clipping.
        var advice = overall switch
        {
            MicrophoneTestRating.Good => "ValneLio can hear you clearly. Live is ready to listen.",
            _ when loudRating == overall
                => "Your voice is quiet. Move closer to the microphone or speak up, then test again.",
            _ when noiseRating == overall
                => "There’s a lot of background noise, so Live may miss words. Try a quieter room or a headset microphone.",
            _ => "Your microphone is overloading. Move back a little or lower the input volume in Sound settings.",
        };
        // The title follows overall alone, not which reading set it.
        var title = overall switch
        {
            MicrophoneTestRating.Good => "Sounds good",
            MicrophoneTestRating.Okay => "Usable, but could be better",
            _ => "Hard to hear you",
        };

        return new MicrophoneTestResult(overall, title, advice, meters, HeardSound: true);
    }

    /// <summary>The word a rating shows under its meter: one per rating, best first.</summary>
    private static string Word(MicrophoneTestRating rating, string good, string okay, string poor)
        => rating switch
        {
            MicrophoneTestRating.Good => good,
            MicrophoneTestRating.Okay => okay,
            _ => poor,
        };

    /// <summary>
    /// Where an RMS in dBFS falls along the loudness meter: 0 at the quietest it shows (-60 dBFS)
    /// through 1 at the loudest (0 dBFS).
    /// </summary>
    public static double LoudnessPosition(float db) => Clamp((db + 60f) / 60.0);

    /// <summary>
    /// Where a background noise RMS in dBFS falls along its meter: 0 at -80 dBFS and 1 at
    /// -20 dBFS, covering both thresholds with room at either end.
    /// </summary>
    public static double NoisePosition(float db) => Clamp((db + 80f) / 60.0);

    /// <summary>
    /// Where a clipped proportion falls along its meter. The square root spreads the small
    /// shares across the bar; 2% and above fills it.
    /// </summary>
    public static double ClipPosition(double share) => Clamp(Math.Sqrt(share / 0.02));

    /// <summary>
    /// Clamps <paramref name="v"/> into 0–1.
    /// </summary>
    public static double Clamp(double v) => Math.Min(1.0, Math.Max(0.0, v));
}
