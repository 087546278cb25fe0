using System.Globalization;
using ValneLio.Core.Models;

namespace ValneLio.Core.Settings;

/// <summary>The General page's two areas, as testable text and arithmetic (the model is
/// the behavior). The page owns startup, where an answer goes by default, and Updates.</summary>
public static class GeneralPaneLogic
{
    public const string UpdatesPageSubtitle = "Updates keep your settings and keep you signed in.";

    /// <summary>An area laid out inside the one General page.</summary>
    public static string Title(this GeneralArea area) => area.ToString();

    /// <summary>
    /// Title and AreaId are both the enum member's name, so renaming a member changes the shown
    /// title and the id together.
    /// </summary>
    public static string AreaId(this GeneralArea area) => area.ToString();
    public static string Glyph(this GeneralArea area) => area == GeneralArea.Startup ? "\uE7E8" : "\uE896";

    /// <summary>The sidebar's quiet status for the Startup area.</summary>
    public static string StartupStatus(bool launchAtLogin) =>
        launchAtLogin ? "Opens at sign-in" : "Opens when you start it";

    /// <summary>How long a shown answer stays, as the words the General page reads.</summary>
    public static string StayVisible(bool keepUntilDismissed, double resultSeconds) =>
        keepUntilDismissed ? "until dismissed" : ((int)resultSeconds).ToString(CultureInfo.InvariantCulture) + "s";

    /// <summary>Where the answer goes, with how long it stays when it is shown on this computer.</summary>
    public static string OutputStatus(OutputTarget target, bool keepUntilDismissed, double resultSeconds)
    {
        // StayVisible truncates toward zero, so 4.9 seconds reads "4s". With keepUntilDismissed it
        // reads "until dismissed" and the seconds are ignored.
        string waited = StayVisible(keepUntilDismissed, resultSeconds);
        // When the answer goes to the phone, the status leaves out how long it stays.
        return target == OutputTarget.Mac ? "This computer · " + waited : "Your phone";
    }

    public static string UpdatesStatus(string version, bool updateWaiting) =>
        updateWaiting ? "Update ready" : "Version " + version;

    /// <summary>
    /// This overload always reports the fixed version string "7.3.0".
    /// </summary>
    public static string UpdatesStatus(bool updateWaiting) => UpdatesStatus("7.3.0", updateWaiting);

    /// <summary>The shipped pane exposes both areas in sidebar order.</summary>
    public static IReadOnlyList<GeneralArea> VisibleAreas { get; } = [GeneralArea.Startup, GeneralArea.Updates];
}
