/*
 * Reports the machine name, whether a battery is present, and a Windows version label derived from
 * the OS build number.
 */
using System;
using ValneLio.Core.Auth;
using Windows.Win32;
using Windows.Win32.System.Power;

namespace ValneLio.Windows.System;

public sealed class WindowsDeviceInfo : IDeviceInfo
{
    public string MachineName => Environment.MachineName;

    public bool HasBattery
    {
        get
        {
            // A failed power-status query counts as no battery.
            if (!PInvoke.GetSystemPowerStatus(out SYSTEM_POWER_STATUS status))
            {
                return false;
            }

            // BatteryFlag: 128 = no system battery; 255 = unknown.
            return status.BatteryFlag != 128 && status.BatteryFlag != 255;
        }
    }

    public string OsVersionString
    {
        get
        {
            int build = Environment.OSVersion.Version.Build;
            // Builds from 22000 up count as 11, so 22631 gives "Windows 11 (22631)" and 19045
            // gives "Windows 10 (19045)".
            int major = build >= 22000 ? 11 : 10;
            return $"Windows {major} ({build})";
        }
    }
}
