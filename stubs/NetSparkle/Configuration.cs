// Stand-in for NetSparkleUpdater.Configurations.Configuration (the package is not served here):
// the installed version and the check bookkeeping, kept in memory; subclasses persist or
// override it as they like.
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater.Configurations;

public class Configuration
{
    public Configuration(IAssemblyAccessor assemblyAccessor)
    {
        AssemblyAccessor = assemblyAccessor ?? throw new ArgumentNullException(nameof(assemblyAccessor));
        InstalledVersion = assemblyAccessor.AssemblyVersion;
        ApplicationName = assemblyAccessor.AssemblyProduct;
    }

    public IAssemblyAccessor AssemblyAccessor { get; }
    public string InstalledVersion { get; set; }
    public string ApplicationName { get; set; }
    public bool CheckForUpdate { get; set; } = true;
    public bool DidRunOnce { get; set; }
    public bool IsFirstRun { get; set; } = true;
    public DateTime LastCheckTime { get; set; } = DateTime.MinValue;
    public string? LastVersionSkipped { get; set; }

    /// <summary>Records that a check has just completed.</summary>
    public virtual void TouchCheckTime() => LastCheckTime = DateTime.Now;

    /// <summary>Remembers a version the user chose to skip.</summary>
    public virtual void SetVersionToSkip(string version) => LastVersionSkipped = version;

    /// <summary>Reads the stored values again; there is no store here.</summary>
    public virtual void Reload()
    {
    }
}
