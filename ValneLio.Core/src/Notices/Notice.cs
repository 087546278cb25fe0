namespace ValneLio.Core.Notices;

/// <summary>One notice on the notifications page: everything needed to draw it, and nothing
/// else. Every notice has the same shape.</summary>
public sealed record Notice(string Id,
                            NoticeId Kind    ,
                            NoticeStyle Style,
                            string Title     ,
                            string Body      ,
                            // The action label, shown only when the notice NeedsYou. null
                            // => the notice is informational and has no button.
                            string? ActionTitle,
                            DateTimeOffset Date,
                            double? Meter     = default,
                            string? Byline    = default)
{
    /// <summary>
    /// Derived from the label, so a notice can never need the user yet lack a button, or have a
    /// button yet count as informational.
    /// </summary>
    public bool NeedsYou => ActionTitle is not null;

    /// <summary>Accessibility id for UI automation, derived from the <see cref="Kind"/> via
    /// <see cref="NoticeLogic.AutomationId"/>.</summary>
    public string? AutomationId => NoticeLogic.AutomationId(Kind);
}
