using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>A sound player that counts its beeps, so tests can prove when a sound is played.</summary>
public sealed class FakeSoundPlayer : ISoundPlayer
{
    public int BeepCount { get; private set; }

    /// <summary>
    /// Only counts; nothing resets it, so tests compare before and after.
    /// </summary>
    public void Beep() => BeepCount++;
}
