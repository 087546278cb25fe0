namespace ValneLio.Live.Audio;

/// <summary>
/// Which class of device the user is listening through, decided from the Core Audio endpoint form factor
/// values rather than from raw numbers a reader could not act on.
/// </summary>
/// <remarks>
/// Two gates, not one: the device's own form factor, and the device in the communications role. Either
/// one reporting headphones wins.
/// </remarks>
public static class AudioOutputClassifier
{
    /// <remarks>The endpoint form factor values.</remarks>
    public const uint RemoteNetworkDevice = 0, Speakers = 1, LineLevel = 2, Headphones = 3, Microphone = 4,
        Headset = 5, Handset = 6, UnknownDigitalPassthrough = 7, Spdif = 8, DigitalAudioDisplayDevice = 9,
        UnknownFormFactor = 10;

    /// <summary>Raw form factor read from the endpoint's <c>PKEY_AudioEndpoint_FormFactor</c>.</summary>
    /// <remarks>
    /// Speakers and display audio say "room"; headphones, headsets and handsets say "ear". Every other
    /// number — absent or otherwise — classifies as <see cref="AudioOutputKind.Unknown"/>.
    /// </remarks>
    public static AudioOutputKind Classify(uint? formFactor) => formFactor switch
    {
        Speakers or DigitalAudioDisplayDevice => AudioOutputKind.Speakers,
        Headphones or Headset or Handset => AudioOutputKind.Headphones,
        _ => AudioOutputKind.Unknown,
    };

    /// <summary>Combines the two gates into a single answer.</summary>
    /// <remarks>
    /// <paramref name="communications"/> is <c>null</c> when there is no default communications endpoint,
    /// and the DEVICE gate is all there is then. Either gate reporting headphones wins; speakers need both.
    /// </remarks>
    public static AudioOutputKind Combine(AudioOutputKind device, AudioOutputKind? communications)
    {
        // With no communications endpoint, the device reading counts for both gates.
        var effective = communications ?? device;
        // For example, device Speakers with communications Headphones gives Headphones.
        if (device == AudioOutputKind.Headphones || effective == AudioOutputKind.Headphones) { return AudioOutputKind.Headphones; }
        // For example, device Speakers with communications Unknown gives Unknown. Device Speakers
        // with no communications endpoint gives Speakers.
        return device == AudioOutputKind.Speakers && effective == AudioOutputKind.Speakers
            ? AudioOutputKind.Speakers
            : AudioOutputKind.Unknown;
    }
}
