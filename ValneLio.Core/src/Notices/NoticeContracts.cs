namespace ValneLio.Core.Notices;

/// <summary>Where the notice ledger (cleared and first-seen notices) is kept.</summary>
public interface INoticeLedgerStore
{
    NoticeLedger Load();
    void Save(NoticeLedger ledger);
}

/// <summary>Where the record of shown maintenance announcements is kept.</summary>
public interface IMaintenanceAnnouncementStore
{
    MaintenanceAnnouncementRecord Load();
    void Save(MaintenanceAnnouncementRecord record);
}

/// <summary>Shows a maintenance announcement; <c>closed</c> reports whether it was acknowledged.</summary>
public interface IMaintenanceAnnouncementPresenter
{
    bool IsShowing { get; }
    void Present(MaintenanceAnnouncement announcement, MaintenanceAnnouncementContent content, Action<bool> closed);
}

public enum NoticeId
{
    SignedOut,
    NoSubscription,
    Microphone,
    Update,
    Paused,
    LimitReached,
    UsageHigh,
    Maintenance,
    MaintenanceScheduled,
    Offline,
    PhoneDisconnected,
    ClipboardAccess,
    ModelDownload,
    RepairNeeded,
    VoicesRareLanguage,
    VoicesSomeAreLarge,
}

public enum NoticeStyle
{
    Information,
    Update,
    Warning,
    Maintenance,
    Blocking,
}

/// <summary>The bell's colour; a larger value is louder.</summary>
public enum NoticeTone
{
    Information,
    Update,
    Warning,
    Blocking,
}

public enum NoticeMicrophone
{
    NotDetermined,
    Denied,
    Authorized,
}

public enum MaintenanceAnnouncementKind
{
    Scheduled,
    Soon,
    Underway,
    Back,
}
