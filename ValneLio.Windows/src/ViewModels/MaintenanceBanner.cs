/*
 * Builds the maintenance banner's text. Message keeps a supplied maintenance message only when it
 * adds something beyond the fixed title. AccessibleName joins the title, that message and the
 * detail into one spoken name.
 */
namespace ValneLio.Windows.ViewModels;

public static class MaintenanceBanner
{
    public const string Title = "ValneLio is down for maintenance";

    public const string Detail =
        "Analysis and Live are paused until it’s back. You can still change settings, update and sign in or out.";

    public const string PopoverAutomationId = "menuBarMaintenanceBanner";
    public const string SettingsAutomationId = "settingsMaintenanceBanner";

    public static string? Message(string? maintenanceMessage)
    {
        // Null, blank, or a message equal to Title after trimming gives null, so the title is
        // never spoken twice.
        if (string.IsNullOrWhiteSpace(maintenanceMessage) || maintenanceMessage.Trim() == Title)
        {
            return null;
        }

        return maintenanceMessage.Trim();
    }

    public static string AccessibleName(string? maintenanceMessage)
    {
        var message = Message(maintenanceMessage);
        return message is null
            ? $"{Title}. {Detail}"
            : $"{Title}. {message} {Detail}";
    }
}
