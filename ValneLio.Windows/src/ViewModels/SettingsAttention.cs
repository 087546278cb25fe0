/*
 * Maps a notice to the Settings place it needs, and times the pulse that draws the eye there. For
 * picks a target from a notice id, and Tab and ElementId then give the tab to open and the element
 * to pulse.
 */
using ValneLio.Core.Notices;
using ValneLio.Windows.Startup;

namespace ValneLio.Windows.ViewModels;

public static class SettingsAttention
{
    public const int PulseCount = 3;

    public static readonly TimeSpan LeadIn = TimeSpan.FromMilliseconds(180);
    public static readonly TimeSpan On = TimeSpan.FromMilliseconds(220);
    public static readonly TimeSpan Off = TimeSpan.FromMilliseconds(160);
    public static readonly TimeSpan CrossFade = TimeSpan.FromMilliseconds(160);

    /// <summary>
    /// Three on-off cycles: 3 × (220 + 160) ms = 1140 ms.
    /// </summary>
    public static TimeSpan ReducedHold => PulseCount * (On + Off);

    public static SettingsTab Tab(SettingsAttentionTarget target) => target switch
    {
        SettingsAttentionTarget.Update => SettingsTab.General,
        _ => SettingsTab.Account
    };

    public static string ElementId(SettingsAttentionTarget target) => target switch
    {
        SettingsAttentionTarget.SignIn => "loginProviderTiles",
        SettingsAttentionTarget.AccountDashboard => "manageAccountButton",
        _ => "settingsUpdateCard"
    };

    /// <summary>
    /// Any id other than these three gives null, and NotificationsViewModel.Select then performs
    /// the notice's own action instead.
    /// </summary>
    public static SettingsAttentionTarget? For(NoticeId id) => id switch
    {
        NoticeId.SignedOut => SettingsAttentionTarget.SignIn,
        NoticeId.NoSubscription => SettingsAttentionTarget.AccountDashboard,
        NoticeId.Update => SettingsAttentionTarget.Update,
        _ => null
    };
}
