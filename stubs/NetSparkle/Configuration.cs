// Stand-in for NetSparkleUpdater.Configurations.Configuration (the package is not served here):
// the installed version and the skipped version, kept in memory; subclasses persist or
// override the rest as they like.
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater.Configurations;

public class Configuration
{
    public Configuration(IAssemblyAccessor assemblyAccessor)
    {
        ArgumentNullException.ThrowIfNull(assemblyAccessor);
        InstalledVersion = assemblyAccessor.AssemblyVersion;
    }

    public string InstalledVersion { get; set; }
    public bool CheckForUpdate { get; set; } = true;
    public bool DidRunOnce { get; set; }
    public bool IsFirstRun { get; set; } = true;
    public string? LastVersionSkipped { get; set; }

    /// <summary>Called when a check has just completed; there is no store to record it in here.</summary>
    public virtual void TouchCheckTime()
    {
    }

    /// <summary>Remembers a version the user chose to skip.</summary>
    public virtual void SetVersionToSkip(string version) => LastVersionSkipped = version;

    /// <summary>Reads the stored values again; there is no store here.</summary>
    public virtual void Reload()
    {
    }
}
