using Microsoft.Win32;
using ValneLio.Live.Session;

namespace ValneLio.Windows.Live;

/// <summary>
/// Reads Windows' microphone privacy setting without ever touching the microphone itself,
/// so that denied can be told apart from unknown.
///
/// The Capability Access Manager consent store records whether apps may use the microphone.
/// "Deny" at the machine level, for the user, or for non-packaged apps means denied;
/// anything else is reported as unknown and still needs the real microphone probe.
/// </summary>
public static class MicrophonePrivacy
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    /// <summary>
    /// A Deny at any of the three levels wins. A missing key or value counts as not denied.
    /// </summary>
    public static MicrophoneAccess Read()
    {
        try
        {
            // The checks stop at the first Deny. If one read throws, the later ones are skipped
            // and the result is Unknown.
            if (Denied(Registry.LocalMachine, Key) ||
                Denied(Registry.CurrentUser, Key) ||
                Denied(Registry.CurrentUser, Key + @"\NonPackaged"))
            {
                return MicrophoneAccess.Denied;
            }
        }
        catch (Exception e) when (e is UnauthorizedAccessException or global::System.Security.SecurityException or IOException)
        {
            // Not readable -> not known. Never reported as denied.
        }
        return MicrophoneAccess.Unknown;
    }

    private static bool Denied(RegistryKey hive, string path)
    {
        using var key = hive.OpenSubKey(path);
        // The match ignores case, and a non-string or absent value never equals Deny.
        return string.Equals(key?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase);
    }
}
