/*
 * Lists every running process with its id, parent id and executable name, using a Toolhelp
 * snapshot; it is the default process source of ProcessLoopbackSource. An invalid snapshot or a
 * failed first enumeration yields an empty list, not an error.
 */
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Diagnostics.ToolHelp;
using ValneLio.Live.Capture;

namespace ValneLio.Windows.Audio;

internal static unsafe class ProcessSnapshot
{
    public static IReadOnlyList<ProcessEntry> Take()
    {
        var entries = new List<ProcessEntry>(256);
        using var snapshot = PInvoke.CreateToolhelp32Snapshot_SafeHandle(
            CREATE_TOOLHELP_SNAPSHOT_FLAGS.TH32CS_SNAPPROCESS, 0);
        if (snapshot.IsInvalid)
        {
            return entries;
        }
        var process = new PROCESSENTRY32W { dwSize = (uint)sizeof(PROCESSENTRY32W) };
        if (!PInvoke.Process32FirstW(snapshot, ref process))
        {
            return entries;
        }
        do
        {
            entries.Add(new ProcessEntry(
                (int)process.th32ProcessID,
                (int)process.th32ParentProcessID,
                process.szExeFile.ToString()));
            // dwSize is written before each call because the Toolhelp enumeration functions read
            // it to learn the structure size.
            process.dwSize = (uint)sizeof(PROCESSENTRY32W);
        }
        while (PInvoke.Process32NextW(snapshot, ref process));
        return entries;
    }
}
