using System.Globalization;
using System.Runtime.CompilerServices;
using ValneLio.Core.Analysis;
using ValneLio.Core.Models;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;
using ValneLio.Core.Text;

namespace ValneLio.Windows.Overlay;

public sealed class OverlayController : IOverlayPresenter, IDisposable
{
    private CardDrag? _drag;
    private CardResize? _resize;
    private int _resizeGeneration;
    private bool _refreshQueued;
    private bool _contentQueued;
    private bool _tabForcedVisible;
    private PendingCardKeys? _pendingCardKeys;

    public event Action? CardInteracted;

    /// <summary>The result card's expansion state, so the app can announce it and pin it from the tray.</summary>
    public bool CardExpanded => _result is { Closed: false, Expansion.IsExpanded: true };

    /// <summary>Whether the result card can show its longer answer, so the tray item can be enabled.</summary>
    public bool CardCanExpand => _result is { Closed: false, Expansion.CanExpand: true };

    /// <summary>The result card's zoom, or null when none is shown.</summary>
    public double? CardZoom => _result is { Closed: false } panel ? panel.Expansion?.Zoom ?? panel.Model.Zoom : null;

    /// <summary>Whether the result card's drag tab is currently shown. Test observation.</summary>
    public bool CardTabVisible => _result is { Closed: false } panel && panel.TabVisible;

    /// <summary>Whether the card is animating toward a new size. Test observation.</summary>
    public bool CardResizing => _resize is not null;

    /// <summary>Whether the card is following the pointer. Test observation.</summary>
    public bool CardDragging => _drag is not null;

    /// <summary>Where the user last put the result card.</summary>
    public OverlayCardAnchor? CardAnchor => _positions.Anchor;

    /// <summary>The size the result card is shown at. Test observation.</summary>
    public SizeD? ResultCardSize => _result is { Closed: false } panel ? panel.CardSize : null;

    /// <summary>The result card's drag tab, for a test to drive through the moves WPF sends. Null when none is shown.</summary>
    public IOverlayCardTab? ResultCardTab => _result is { Closed: false } panel ? panel.Tab : null;

    /// <summary>Keeps the drag tab where it is for the rest of a test. Test observation.</summary>
    public void ShowCardTabForTesting()
    {
        // The flag stays set, so every card installed afterwards shows its tab at once too.
        _tabForcedVisible = true;
        if (_result is { Closed: false } panel && panel.Tab is { } tab && !panel.TabVisible)
        {
            panel.TabVisible = true;
            if (TabBounds(panel) is { } bounds) tab.Place(bounds);
            tab.SetVisible(true);
        }
    }

    /// <summary>Gives a freshly shown card its drag tab and, when it can be expanded, its measuring.</summary>
    private void InstallCard(Panel panel, AppSettings settings, Func<SizeD, double, SizeD?>? measure)
    {
        if (panel.Closed) return;
        if (panel.Model.Expandable) panel.Expansion = new CardExpansion(OverlayPlan.Size(panel.Model.Kind), panel.Model.Zoom, measure);

        IOverlayCardTab? tab = null;
        try { tab = _surfaces.CreateCardTab(settings.UseDarkAppearance, _a11y.ReduceMotion); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Log(LogCategory.Overlay, LogLevel.Warning, $"Could not create the card's drag tab ({ex.GetType().Name})");
        }
        if (tab is not null)
        {
            panel.Tab = tab;
            // Each handler checks that this card is still the result, so a tab event arriving
            // after the card was replaced does nothing to the newer card.
            tab.DragBegan += () => { if (ReferenceEquals(panel, _result)) CardDragBegan(); };
            tab.Dragged += (x, y) => { if (ReferenceEquals(panel, _result)) CardDragged(x, y); };
            tab.DragEnded += () => { if (ReferenceEquals(panel, _result)) CardDragEnded(); };
            tab.ResetRequested += () => { if (ReferenceEquals(panel, _result)) ResetCardPosition(); };
            if (TabBounds(panel) is { } bounds) tab.Place(bounds);
            if (_tabForcedVisible)
            {
                panel.TabVisible = true;
                tab.SetVisible(true);
            }
        }

        // The returned size is not applied. The call settles CanExpand and tells the surface
        // whether to offer the expand control.
        if (panel.Expansion is not null && panel.Monitor is { } id && Find(id) is { } geometry) MeasuredSize(panel, geometry);
    }

    /// <summary>Closes the card's drag tab with it. The tab is a separate window, so closing the card leaves it behind.</summary>
    private void CloseCard(Panel panel)
    {
        // A drag or resize belonging to the closing card is dropped, so their later events cannot
        // touch it.
        if (_drag is { } drag && ReferenceEquals(drag.Panel, panel)) _drag = null;
        if (_resize is { } resize && ReferenceEquals(resize.Panel, panel)) CancelResize();
        if (panel.Tab is not { } tab) return;
        panel.Tab = null;
        panel.TabVisible = false;
        try { tab.Close(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Log(LogCategory.Overlay, LogLevel.Warning, $"Closing the card's drag tab failed ({ex.GetType().Name})");
        }
    }

    /// <summary>Tells the app the user took hold of the open card, so it lets go of the copied text's clipboard.</summary>
    private void RaiseCardInteracted(Panel panel)
    {
        // Only the current result card counts. Late clicks on a replaced card raise nothing.
        if (!ReferenceEquals(panel, _result)) return;
        TakeCardKeys(panel);
        CardInteracted?.Invoke();
    }

    /// <summary>Whether the open card is holding the app's card keys, waiting to take them on the next interaction.</summary>
    public bool CardKeysPending => _pendingCardKeys is { Panel.Closed: false };

    /// <summary>
    /// Registers the keys the copy left unclaimed once the user has taken the card. A key another application already
    /// holds is skipped with a line in the log, so the card still works without it.
    /// </summary>
    private void TakeCardKeys(Panel panel)
    {
        // The pending record is consumed before any key is registered. A second interaction,
        // including one raised while registering, then finds nothing to take.
        if (_pendingCardKeys is not { } pending || !ReferenceEquals(pending.Panel, panel) || panel.Closed) return;
        _pendingCardKeys = null;

        if (pending.Escape)
        {
            // A fresh owner object identifies this card's Esc registration, and Close releases it
            // through EscapeOwner. If Acquire fails, EscapeOwner stays null and nothing is
            // released.
            var owner = new object();
            if (_escape.Acquire(owner)) panel.EscapeOwner = owner;
        }

        try
        {
            _stepKeys.Register();
            // StepKeysHeld is set only after Register returns. Close then unregisters only keys
            // this card actually took.
            panel.StepKeysHeld = true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Log(LogCategory.Overlay, LogLevel.Warning, $"Taking the coding card's step keys failed ({ex.GetType().Name})");
        }
        // Arrow keys count as held only if the step keys were registered and the registrar reports
        // holding the arrows.
        if (panel.Coding is { } coding) coding.ArrowKeysHeld = panel.StepKeysHeld && _stepKeys.HoldsArrowKeys;
        _log?.Log(LogCategory.Overlay, LogLevel.Debug, "Coding card taken by the user; holding its keys");
    }

    private bool CardBusy(Panel panel) =>
        _drag is { } drag && ReferenceEquals(drag.Panel, panel) ||
        _resize is { } resize && ReferenceEquals(resize.Panel, panel) ||
        panel.Tab?.IsDragging == true;

    /// <summary>Keeps the drag tab over the card while the pointer is near, and only then.</summary>
    private void TabTick(Panel panel, PointI? pointer, DateTimeOffset now)
    {
        if (panel.Tab is not { } tab) return;
        var bounds = tab.Bounds;
        var card = panel.Surface.PlateBounds;
        bool busy = tab.IsDragging || _drag is { } drag && ReferenceEquals(drag.Panel, panel);
        // When the tab has no width yet, the card's plate is used as the hover region.
        panel.PointerOnTab = pointer is { } c && ClickThroughRegions.Contains(bounds, c);
        var region = bounds.Width > 0
            ? OverlayGeometry.ToI(OverlayCardTabGeometry.HoverRegion(OverlayGeometry.ToD(card), OverlayGeometry.ToD(bounds)))
            : card;
        panel.TabHover.Update(
            pointer is { } p && ClickThroughRegions.Contains(region, p) || busy, now);
        bool visible = panel.TabHover.Visible || _tabForcedVisible;
        if (visible == panel.TabVisible) return;
        panel.TabVisible = visible;
        // During a resize the tab is sliding toward the target with SlideTo, and placing it here
        // would make it jump. FinishResize puts it at its final place.
        if (visible && _resize is null && TabBounds(panel) is { } here) tab.Place(here);
        tab.SetVisible(visible);
    }

    private RectI? TabBounds(Panel panel, RectI? plate = null, MonitorGeometry? geometry = null,
        IReadOnlyList<MonitorGeometry>? all = null)
    {
        var monitors = all ?? SafeAll();
        geometry ??= monitors.FirstOrDefault(m => m.Id == panel.Monitor);
        // The scale falls back to 1 when the monitor is unknown or reports a scale of zero or
        // less.
        double scale = geometry?.Scale is { } s && s > 0 ? s : 1;
        var workAreas = monitors.Select(m => OverlayGeometry.ToD(m.WorkArea)).ToList();
        return OverlayGeometry.ToI(OverlayCardTabGeometry.Beside(
            OverlayGeometry.ToD(plate ?? panel.Surface.PlateBounds), workAreas, scale));
    }

    private IReadOnlyList<MonitorGeometry> SafeAll()
    {
        try { return _monitors.All(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return Array.Empty<MonitorGeometry>(); }
    }

    /// <summary>Puts the card where its anchor says, redrawn for the scale it ended up at.</summary>
    private void PlaceAtRest(Panel panel, OverlayFrame frame, MonitorGeometry geometry)
    {
        panel.Surface.SetFrame(frame);
        if (panel.Tab is not { } tab) return;
        if (TabBounds(panel, frame.Plate, geometry) is { } bounds) tab.Place(bounds);
    }

    /// <summary>Measures the card's content at the zoom and work area it will be shown at.</summary>
    private SizeD MeasuredSize(Panel panel, MonitorGeometry geometry)
    {
        if (panel.Expansion is not { } expansion) return panel.CardSize;
        SizeD? measured = null;
        try { measured = expansion.Measure?.Invoke(OverlayGeometry.LogicalWorkArea(geometry), expansion.Zoom); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Log(LogCategory.Overlay, LogLevel.Warning, $"Measuring the card failed ({ex.GetType().Name})");
        }
        // A missing measurer, a null measurement or a failed measurement all mean the card cannot
        // expand, and an expanded card collapses back.
        bool canExpand = measured is { } size && OverlayCardExpansion.CanExpand(size, expansion.DefaultSize);

        // The surface is told only when CanExpand changes, or when an expanded card has to
        // collapse.
        if (canExpand != expansion.CanExpand || !canExpand && expansion.IsExpanded)
        {
            expansion.CanExpand = canExpand;
            if (!canExpand) expansion.IsExpanded = false;
            panel.Surface.SetExpansion(expansion.CanExpand, expansion.IsExpanded);
        }
        // The full measured size is used only while expanded. Otherwise the card keeps its default
        // size even when the content measured smaller.
        return expansion.IsExpanded && measured is { } full ? full : expansion.DefaultSize;
    }

    /// <summary>Toggles the result card between its short and longer size. From the expand control or the tray.</summary>
    public void ToggleCardExpansion()
    {
        if (_result is not { Closed: false } panel || panel.Expansion is not { } expansion || panel.Monitor is not { } monitor) return;
        RaiseCardInteracted(panel);
        // Interaction is raised before this check, so pressing expand on a card that cannot expand
        // still counts as taking it.
        if (!expansion.CanExpand && !expansion.IsExpanded) return;
        if (Find(monitor) is not { } geometry) return;

        // Expanding or collapsing moves the corner the card is pinned from, so a drag that had not ended cannot go on.
        FinishResize();
        // Settling the resize also runs any queued refresh, so the card is checked again before
        // its state flips.
        if (panel.Closed) return;
        expansion.IsExpanded = !expansion.IsExpanded;
        panel.Surface.SetExpansion(expansion.CanExpand, expansion.IsExpanded);

        var size = MeasuredSize(panel, geometry);
        ResizeCard(panel, geometry, size, animated: true);
        panel.Surface.Announce(OverlayCardCopy.Announcement(expansion.IsExpanded), assertive: true);
        _log?.Log(LogCategory.Overlay, LogLevel.Debug, $"Overlay card resized; expanded={(expansion.IsExpanded ? "true" : "false")}");
    }

    /// <summary>Coalesces content changes before measuring the frame that will display them.</summary>
    private void QueueContentChanged(Panel panel)
    {
        // One posted refresh covers a burst of changes. The flag is cleared inside the callback,
        // so a change after it runs queues another.
        if (_contentQueued) return;
        _contentQueued = true;
        _scheduler.Post(() =>
        {
            _contentQueued = false;
            if (!panel.Closed && ReferenceEquals(panel, _result)) RefreshCardExpansion();
        });
    }

    /// <summary>Recomputes whether the open coding card's longer answer fits, and resizes to it.</summary>
    internal void RefreshCardExpansion()
    {
        if (_result is not { Closed: false } panel || panel.Expansion is null || panel.Monitor is not { } monitor) return;
        // A refresh during a drag or a resize would fight the moving frame. So it is only flagged,
        // and FinishResize or CardDragEnded runs it once the card is at rest.
        if (_resize is not null || _drag is not null) { _refreshQueued = true; return; }
        if (Find(monitor) is not { } geometry) return;
        var size = MeasuredSize(panel, geometry);
        // No frame change is made when the measurement matches the size already shown.
        if (OverlayCardExpansion.SameSize(size, panel.CardSize)) return;
        ResizeCard(panel, geometry, size, animated: false);
    }

    private void RunQueuedRefresh()
    {
        if (!_refreshQueued) return;
        _refreshQueued = false;
        RefreshCardExpansion();
    }

    /// <summary>
    /// Moves the card's frame, letting the card slide to its new size where motion is allowed.
    /// The frame changes at once, so the clamps and the click-through geometry always see the size
    /// the card is heading for; only the painted position eases.
    /// </summary>
    private void ResizeCard(Panel panel, MonitorGeometry geometry, SizeD size, bool animated)
    {
        var oldPlate = panel.Surface.PlateBounds;
        // CardSize is recorded even when the plate ends up unchanged, so later measurements
        // compare against the size the card is meant to have.
        OverlayFrame target = OverlayGeometry.Frame(size, panel.Position, _positions.Anchor, geometry);
        panel.CardSize = size;

        // Plates are compared in physical pixels, so an equal plate means there is nothing to move
        // or animate.
        if (oldPlate == target.Plate) return;

        if (!animated || _a11y.ReduceMotion)
        {
            PlaceAtRest(panel, target, geometry);
            // Reduced motion keeps the instant move the user asked for and brings the tab along with it.
            if (animated) panel.Surface.FadeContent(OverlayCardMotion.ReducedMotionFade);
            return;
        }

        // Each animated resize gets a new generation, and its finishing timer captures that
        // number. A later resize or a CancelResize moves the generation on, so the older timer's
        // FinishResize finds no match and does nothing.
        int generation = _resizeGeneration + 1;
        _resizeGeneration = generation;
        _resize = new CardResize(panel, generation, target, geometry);

        // The window covers both frames, so the content can slide inside it while the corner holds.
        var area = OverlayGeometry.Union(
            OverlayGeometry.FrameForPhysicalPlate(oldPlate, geometry.Scale).Window, target.Window);
        panel.Surface.AnimateResize(area, oldPlate, target.Plate, OverlayCardMotion.ResizeDuration);
        if (panel.Tab is { } tab && TabBounds(panel, target.Plate, geometry) is { } handle) tab.SlideTo(handle, OverlayCardMotion.ResizeDuration);
        // The finishing timer is kept with the panel, so closing the card disposes it before it
        // fires.
        panel.Timers.Add(_scheduler.After(OverlayCardMotion.ResizeDuration, () => FinishResize(generation)));
    }

    /// <summary>Puts a resizing card at its final frame, once only, whether the animation ended or took over.</summary>
    private void FinishResize(int? generation = null)
    {
        // With no generation given, any running resize is settled at once. That is for user
        // actions that need the final frame now. With a generation, only the resize that scheduled
        // the call is settled.
        if (_resize is not { } resize || generation is { } done && done != resize.Generation) return;
        _resize = null;
        if (!resize.Panel.Closed) PlaceAtRest(resize.Panel, resize.Target, resize.Geometry);
        RunQueuedRefresh();
    }

    /// <summary>Abandons a resize without moving the card, for when it is about to be placed again anyway.</summary>
    private void CancelResize()
    {
        // The caller places and measures the card itself, so a refresh queued for the abandoned
        // resize is dropped with it. Moving the generation on disarms the resize's pending timer.
        _resizeGeneration++;
        _resize = null;
        _refreshQueued = false;
    }

    /// <summary>Re-reads the zoom factor, rescaling the card's contents when the factor crossed a step.</summary>
    private void UpdateZoom(Panel panel, MonitorGeometry geometry)
    {
        if (panel.Expansion is not { } expansion) return;
        // The zoom is derived from the kind's base size and this display, so only a display change
        // moves it.
        double zoom = OverlayGeometry.Zoom(expansion.BaseSize, geometry);
        // A difference below 1e-9 is treated as rounding, which avoids rescaling the text for no
        // visible change.
        if (Math.Abs(zoom - expansion.Zoom) < 1e-9) return;
        expansion.Zoom = zoom;
        // Text scale is the card's base scale times the zoom. For example, a base of 1.25 at zoom
        // 1.5 draws text at 1.875.
        panel.Surface.SetZoom(zoom, panel.BaseTextScale * zoom);
        _log?.Log(LogCategory.Overlay, LogLevel.Trace, string.Create(CultureInfo.InvariantCulture, $"Overlay card zoom changed; zoom={zoom:0.###}"));
    }

    /// <summary>The card moved to a display whose scale differs, so it is shown at its new size from the start.</summary>
    private void ReplaceAfterDisplayChange(Panel panel, MonitorGeometry geometry)
    {
        // A drag in progress holds a monitor list and start frame from before the change. Dropping
        // it makes the tab's later moves return early in CardDragged.
        _drag = null;
        CancelResize();
        UpdateZoom(panel, geometry);
        var size = MeasuredSize(panel, geometry);
        panel.CardSize = size;
        PlaceAtRest(panel, OverlayGeometry.Frame(size, panel.Position, _positions.Anchor, geometry), geometry);
        _log?.Log(LogCategory.Overlay, LogLevel.Trace, "Result overlay placed again after a display change");
    }

    /// <summary>The user took hold of the card's plate.</summary>
    internal void CardDragBegan()
    {
        if (_result is not { Closed: false } panel) return;
        RaiseCardInteracted(panel);
        // A move still settling from an earlier drag or resize would overwrite the frame the user just took
        // hold of, so it lands where it was aimed and the new drag starts from there.
        FinishResize();
        // The monitor the card is recorded on is preferred as the starting display. Only without a
        // match is the display guessed from the plate, and the guess may still be null.
        var monitors = SafeAll();
        var start = panel.Surface.PlateBounds;
        int? index = null;
        for (int i = 0; i < monitors.Count; i++)
            if (monitors[i].Id == panel.Monitor) index = i;
        index ??= OverlayCardPlacement.Display(OverlayGeometry.ToD(start), monitors.Select(m => OverlayGeometry.ToD(m.WorkArea)).ToList(), null);
        _drag = new CardDrag(panel, start, monitors, index);
    }

    /// <summary>The pointer moved while the card was being dragged, in physical pixels from the press.</summary>
    internal void CardDragged(int dx, int dy)
    {
        if (_drag is not { } drag || drag.Panel.Closed) return;
        drag.TranslationX += dx;
        drag.TranslationY += dy;

        var areas = drag.Monitors.Select(m => OverlayGeometry.ToD(m.WorkArea)).ToList();
        var pressed = drag.Start;
        var raw = new RectD(pressed.X + drag.TranslationX, pressed.Y + drag.TranslationY, pressed.Width, pressed.Height);
        // The previous index is passed in, so the card keeps its current display while the raw
        // rectangle hangs over none.
        drag.Index = OverlayCardPlacement.Display(raw, areas, drag.Index);
        // With no display known, the card is not moved this step.
        if (drag.Index is not { } i) return;

        var geometry = drag.Monitors[i];
        double scale = geometry.Scale > 0 ? geometry.Scale : 1;
        // The card keeps its size while it is held, so a pointer that has left the display still moves it freely.
        var size = raw with
        {
            Width = Math.Round(drag.Panel.CardSize.W * scale),
            Height = Math.Round(drag.Panel.CardSize.H * scale)
        };
        var plate = OverlayGeometry.ToI(OverlayCardPlacement.Clamped(size, areas[i]));
        var frame = OverlayGeometry.FrameForPhysicalPlate(plate, scale);
        drag.Panel.Surface.SetFrame(frame);
        if (drag.Panel.Tab is { } tab && TabBounds(drag.Panel, plate, geometry, drag.Monitors) is { } handle) tab.Place(handle);
    }

    /// <summary>The user let go of the card; the position is learned only if it actually moved.</summary>
    internal void CardDragEnded()
    {
        var drag = _drag;
        _drag = null;
        // A press with no movement saves no anchor. A refresh deferred during the press still
        // runs.
        if (drag is not { Panel.Closed: false } || (drag.TranslationX == 0 && drag.TranslationY == 0) || drag.Index is not { } index)
        {
            RunQueuedRefresh();
            return;
        }

        var panel = drag.Panel;
        var geometry = drag.Monitors[index];
        // The anchor is computed in logical pixels relative to the work area of the display the
        // drag ended on.
        var anchor = OverlayCardPlacement.Anchor(OverlayGeometry.ToLogical(panel.Surface.PlateBounds, geometry), OverlayGeometry.WorkRect(geometry));
        // A card with no recorded monitor is treated as having crossed displays.
        bool crossedDisplays = panel.Monitor is not { } previous || previous != geometry.Id;
        panel.Monitor = geometry.Id;
        // Saving raises the store's Changed event. OnCardPositionChanged then finds an anchor set
        // and leaves the card where the drag put it.
        _positions.Save(anchor);
        _log?.Log(LogCategory.Overlay, LogLevel.Debug, $"Overlay card moved; position saved corner={OverlayCardAnchor.Raw(anchor.Corner)}");

        // A different display usually means a different scale, and the card is only ever drawn in logical pixels.
        if (crossedDisplays)
        {
            UpdateZoom(panel, geometry);
            var size = MeasuredSize(panel, geometry);
            panel.CardSize = size;
            PlaceAtRest(panel, OverlayGeometry.Frame(size, panel.Position, anchor, geometry), geometry);
        }
        RunQueuedRefresh();
    }

    /// <summary>Sends the card back to its default place and forgets the saved one.</summary>
    public void ResetCardPosition()
    {
        // Resetting clears the stored anchor. The store's Changed handler sees no anchor and puts
        // the card back at the default place.
        _drag = null;
        _positions.Reset();
    }

    private void OnCardPositionChanged()
    {
        // The store may raise Changed on any thread, so the handler runs again on the main thread
        // before touching panels.
        if (!_main.IsCurrent)
        {
            _main.Post(OnCardPositionChanged);
            return;
        }
        // Something saved the anchor this card is using, so it is left alone. A full overlay store saves it
        // again only after it has applied it, which would otherwise move a moved card back to the screen corner.
        if (_positions.Anchor is not null) return;
        _log?.Log(LogCategory.Overlay, LogLevel.Debug, "Overlay card position reset");
        if (_result is { Closed: false } panel && panel.Monitor is { } id && Find(id) is { } geometry)
            ReplaceAfterDisplayChange(panel, geometry);
    }

    // ---- The coding confirmation card ------------------------------------------

    /// <summary>The undecided question it is asking, or null when none is on screen.</summary>
    public LiveCodingConfirmation? CodingConfirmation =>
        _confirm is { Closed: false } && _confirmation is { } confirmation ? confirmation : null;

    /// <summary>The presentation surface showing it, for behaviour tests. Null when none is on screen.</summary>
    public IOverlaySurface? CodingConfirmSurface => _confirm is { Closed: false } panel ? panel.Surface : null;

    /// <summary>Whether the card is registered to own Escape. Test observation.</summary>
    public bool CodingConfirmHoldsEscape => _confirm is { Closed: false, EscapeOwner: not null } && _escape.IsHeld;

    /// <summary>
    /// Shows "Write code for this?" with the quoted line and the two choices. What was typed is in it, so
    /// the user must see it and decide. With a click-through target a card that would not take a click stays
    /// up until its timer runs out.
    /// </summary>
    public void ShowCodingConfirm(LiveCodingConfirmation confirmation, TimeSpan lifetime, MonitorId monitor, AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(confirmation);
        ArgumentNullException.ThrowIfNull(settings);
        // Any earlier question is resolved as Failed first. A question that is already decided
        // gets no card at all.
        ClearCodingConfirm();
        if (confirmation.Decision is not null) return;
        if (Find(monitor) is not { } geometry)
        {
            _log?.Log(LogCategory.Overlay, LogLevel.Warning, "Could not show the confirmation card because the display is unavailable");
            // The question is resolved so whatever waits on it is not left waiting for a card that
            // never appeared.
            confirmation.Resolve(LiveCodingDecision.Dropped);
            return;
        }

        var owner = new object();
        // Here escape is true when Esc was acquired. When it was not, the Ignore button still
        // answers.
        bool escape = _escape.Acquire(owner);
        if (!escape) _log?.Log(LogCategory.Overlay, LogLevel.Information, "Confirmation card Esc not registered; Ignore still works");
        var model = new OverlayPanelModel
        {
            Kind = OverlayKind.CodingConfirm,
            HeaderTitle = "Write code for this?",
            HeaderLabel = null,
            Text = confirmation.Quote,
            Announcement = "ValneLio: Write code for this? Code or Ignore.",
            Plate = NoticePlate(),
            Dark = settings.UseDarkAppearance,
            TextScale = 1,
            EscapeCloses = escape,
            Readout = null,
            HasCountdownBar = false,
            Footer = OverlayFooter.None,
            ShowsClose = false,
            Interactivity = OverlayInteractivity.Plate,
            Focusable = false,
            ReduceMotion = _a11y.ReduceMotion
        };
        var panel = Open(model, geometry, settings.OverlayPosition, owner, size => ConfirmFrame(size, settings.OverlayPosition, geometry));
        // Open has already released the Esc owner when the window could not be created.
        if (panel is null) { confirmation.Resolve(LiveCodingDecision.Dropped); return; }
        panel.Monitor = monitor;
        panel.Confirmation = confirmation;
        panel.Position = settings.OverlayPosition;
        _confirm = panel;
        _confirmation = confirmation;
        _confirmCountdown = new LiveCodingConfirmCountdown(lifetime, _clock.UtcNow);
        // Starting at -1 forces the first tick to draw the countdown, even under reduced motion
        // where only a changed second redraws.
        _confirmSeconds = -1;
        ConfirmTick();
        var timer = _scheduler.Every(Countdown.TickInterval, ConfirmTick);
        panel.Timers.Add(timer);
        EnsurePoll();
        _log?.Log(LogCategory.Overlay, LogLevel.Information, $"Showing the coding confirmation card; escape={escape}");
    }

    /// <summary>
    /// Removes the card. Only if it is the one shown: a newer question may already have replaced it, and clearing
    /// by name then would take that one down. Resolves the question so a backend task does not stay blocked.
    /// </summary>
    public void ClearCodingConfirm(LiveCodingConfirmation? only = null)
    {
        // The fields are cleared before closing and resolving, so a call made again from either of
        // those finds nothing to clear.
        var confirmation = _confirmation;
        if (confirmation is null) return;
        if (only is not null && !ReferenceEquals(only, confirmation)) return;
        _confirmation = null;
        _confirmCountdown = null;
        Close(ref _confirm);
        confirmation.Resolve(LiveCodingDecision.Dropped);
    }

    /// <summary>Answers the open question from a shortcut or one of the card's buttons.</summary>
    public void PressCodingConfirm(bool code) =>
        ResolveCodingConfirm(code ? LiveCodingDecision.Code : LiveCodingDecision.Declined);

    private void ResolveCodingConfirm(LiveCodingDecision decision)
    {
        var confirmation = _confirmation;
        if (confirmation is null) return;
        _log?.Log(LogCategory.Overlay, LogLevel.Information, $"Confirmation card answered; decision={decision}");
        confirmation.Resolve(decision);
        ClearCodingConfirm(confirmation);
    }

    private OverlayFrame ConfirmFrame(SizeD size, OverlayPosition position, MonitorGeometry geometry)
    {
        var work = OverlayGeometry.LogicalWorkArea(geometry);
        // The work area is rebased to the origin and floored. For example, 1535.7 × 863.3 becomes
        // 1535 × 863 before the card is placed and converted back to screen space.
        var area = new RectD(0, 0, Math.Floor(work.W), Math.Floor(work.H));
        var frame = OverlayCardPlacement.CardFrame(size, position, area, anchor: _positions.Anchor);
        // The open result card's plate is passed along so the confirmation card's placement can
        // take it into account.
        RectD? card = _result is { Closed: false } result ? OverlayGeometry.ToLogical(result.Surface.PlateBounds, geometry) : null;
        return OverlayGeometry.FrameForPlate(LiveCodingConfirmPlacement.CardFrame(frame, card, area), geometry);
    }

    private void ConfirmTick()
    {
        if (_confirm is not { Closed: false } panel || _confirmation is not { } confirmation || _confirmCountdown is not { } countdown) return;
        // A question answered elsewhere takes its card down on the next tick.
        if (confirmation.Decision is not null) { ClearCodingConfirm(confirmation); return; }
        var now = _clock.UtcNow;
        var seconds = countdown.SecondsRemaining(now);
        // Under reduced motion the card is redrawn only when the whole second changes. Otherwise
        // every tick updates the bar.
        if (_a11y.ReduceMotion && seconds == _confirmSeconds) return;
        _confirmSeconds = seconds;
        panel.Surface.SetConfirmCountdown(seconds, countdown.Fraction(now, _a11y.ReduceMotion));
    }

    private void ConfirmMonitorsChanged()
    {
        // The card is closed only when its display is gone. A display that remains leaves the card
        // as it is.
        if (_confirm is not { Closed: false } panel || panel.Monitor is not { } monitor || Find(monitor) is not null) return;
        ClearCodingConfirm();
        _log?.Log(LogCategory.Overlay, LogLevel.Information, "Confirmation card closed: its display went away");
    }

    // ---- Display and lifetime --------------------------------------------------

    private readonly IMonitorLocator _monitors;
    private readonly IAccessibilitySettings _a11y;
    private readonly IClipboard _clipboard;
    private readonly IMainThread _main;
    private readonly IClock _clock;
    private readonly IOverlayScheduler _scheduler;
    private readonly IOverlaySurfaceFactory _surfaces;
    private readonly Func<PointI?> _pointer;
    private readonly ILogSink? _log;
    private readonly EscapeRegistrar _escape;
    private readonly OverlayStepKeys _stepKeys;
    private readonly IOverlayStepHintStore _stepHints;
    private readonly IOverlayCardPositionStore _positions;
    private readonly ICardTextMeasurer? _measurer;
    private Panel? _confirm;
    private LiveCodingConfirmation? _confirmation;
    private LiveCodingConfirmCountdown? _confirmCountdown;
    private int _confirmSeconds = -1;
    private Panel? _working;
    private bool _workingSlow;
    private DateTimeOffset? _workingWarmUpStartedAt;
    private MonitorId _workingMonitor;
    private OverlayPosition _workingPosition;
    private IDisposable? _warmUpTick;
    private Panel? _result;
    private Panel? _authNotice;
    private Panel? _evictedNotice;
    private Panel? _signedOutNotice;
    private IDisposable? _poll;
    private StreamingLeetCodeResult? _activeStream;
    private bool _disposed;
    private bool _reportedResultVisible;
    private int _visibilityBatch;
    public static readonly TimeSpan WarmUpTickInterval = TimeSpan.FromSeconds(1);

    public OverlayController(
        IMonitorLocator monitors,
        IAccessibilitySettings accessibility,
        IHotKeyRegistrar hotkeys,
        IClipboard clipboard,
        IMainThread main,
        IClock clock,
        IOverlayScheduler scheduler,
        IOverlaySurfaceFactory surfaces,
        Func<PointI?> pointer,
        ILogSink? log = null,
        IOverlayStepHintStore? stepHints = null,
        IOverlayCardPositionStore? cardPositions = null,
        ICardTextMeasurer? measurer = null)
    {
        _monitors = monitors ?? throw new ArgumentNullException(nameof(monitors));
        _a11y = accessibility ?? throw new ArgumentNullException(nameof(accessibility));
        // The hotkey registrar is not stored. Only the Esc and step key registrars use it.
        ArgumentNullException.ThrowIfNull(hotkeys);
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
        _main = main ?? throw new ArgumentNullException(nameof(main));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        _surfaces = surfaces ?? throw new ArgumentNullException(nameof(surfaces));
        _pointer = pointer ?? throw new ArgumentNullException(nameof(pointer));
        _log = log;
        _escape = new EscapeRegistrar(hotkeys, OnEscapePressed, log);
        _stepKeys = new OverlayStepKeys(hotkeys, OnStepAction, log);
        _stepHints = stepHints ?? new InMemoryOverlayStepHintStore();
        _positions = cardPositions ?? new InMemoryOverlayCardPositionStore();
        // Unsubscribed in Dispose.
        _positions.Changed += OnCardPositionChanged;
        _measurer = measurer;
    }

    public event Action? ResultDismissedByUser;

    /// <summary>Tells the tray a result overlay appeared or went away. Debounced across a batch.</summary>
    public event Action<bool>? ResultVisibilityChanged;

    /// <summary>
    /// Whether a result overlay the user can see is open — a structured analysis outcome or streaming answer, not a
    /// device notice. What pauses the tray's screenshot and send while the window those re-arm from is still up.
    /// </summary>
    public bool ResultVisible => _result is { Closed: false, IsUserResult: true };

    public event Action<long>? CopyWritten;
    public event Action<AnalysisFailureAction>? ErrorActionInvoked;
    public event Action? LogInRequested;

    /// <summary>Whether the app is currently holding the global Esc registration for a result card.</summary>
    public bool EscapeHeld => _escape.IsHeld;

    /// <summary>Whether the coding card's step keys are currently registered. Test observation.</summary>
    public bool StepKeysHeld => _stepKeys.IsHolding;

    /// <summary>The open coding card's model, for tests. Null when no coding card is on screen.</summary>
    public CodingCardModel? CodingCard =>
        _result is { Closed: false } panel ? panel.Coding : null;

    /// <summary>Every overlay window currently open, for invariant tests. Never used to drive behaviour.</summary>
    public IReadOnlyList<IOverlaySurface> OpenSurfaces => OpenPanels().Select(p => p.Surface).ToList();

    public IOverlaySurface? ResultSurface => _result?.Surface;
    public IOverlaySurface? WorkingSurface => _working?.Surface;
    public IReadOnlyList<IOverlaySurface> NoticeSurfaces =>
        new[] { _authNotice, _evictedNotice, _signedOutNotice }
            .OfType<Panel>().Where(p => !p.Closed).Select(p => p.Surface).ToList();

    /// <summary>Overridden by tests; production uses real seconds.</summary>
    internal Func<TimeSpan, CancellationToken, Task>? StreamDelay { get; set; }

    /// <summary>
    /// Whether any result surface, including a streaming one written after its main-thread close request,
    /// still occupies the screen.
    /// </summary>
    private bool ResultOnScreen => (_result is { Closed: false } || _activeStream is not null);

    // ---- Working surfaces -------------------------------------------------------

    public void ShowWarmingUp(MonitorId monitor, AppSettings settings, DateTimeOffset startedAt)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A result or stream on screen is never covered by a working overlay.
        if (ResultOnScreen) return;
        OpenWorking(monitor, settings, startedAt, slow: false);
    }

    public void ShowStillWorking(MonitorId monitor, AppSettings settings, DateTimeOffset? warmUpStartedAt)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (ResultOnScreen) return;
        if (_working is { Closed: false })
        {
            // Already up; just the copy changes. An overlay never shown before is opened afresh on the right
            // monitor with today's settings rather than reanimated.
            if (_workingSlow) return;
            _workingSlow = true;
            _working.Surface.SetStatusText("Still working…", _workingWarmUpStartedAt is null);
            _log?.Log(LogCategory.Overlay, LogLevel.Information, "Working overlay switched to the slow-response copy");
            return;
        }
        OpenWorking(monitor, settings, warmUpStartedAt, slow: true);
    }

    /// <summary>
    /// Updates the visible working overlay in place, or closes it when text recognition has stopped warming up,
    /// so the panel never shows "Getting ready…" forever or renders the countdown as a frozen "0s".
    /// </summary>
    public void UpdateWorkingWarmUp(DateTimeOffset? startedAt)
    {
        if (_working is not { Closed: false } panel || _workingWarmUpStartedAt == startedAt) return;
        // Warm-up has ended and the slow copy was never asked for, so the overlay has nothing left
        // to show.
        if (startedAt is null && !_workingSlow)
        {
            ClearWorking();
            _log?.Log(LogCategory.Overlay, LogLevel.Trace, "Working overlay closed with the warm-up it was shown for");
            return;
        }

        // Only a change from not warming up to warming up is announced. Later restarts of an
        // ongoing warm-up only update the bar.
        bool wasWarmingUp = _workingWarmUpStartedAt is null && startedAt is not null;
        _workingWarmUpStartedAt = startedAt;
        var kind = startedAt is null ? OverlayKind.Working : OverlayKind.WarmingUp;
        if (Find(_workingMonitor) is { } geometry)
        {
            try
            {
                // The new size uses the zoom fixed when the panel opened, not one read again from
                // the display.
                var size = OverlayCardExpansion.Scaled(OverlayPlan.Size(kind), panel.Model.Zoom);
                panel.Surface.SetWorkingKind(kind, OverlayGeometry.Frame(size, _workingPosition, _positions.Anchor, geometry));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _log?.Log(LogCategory.Overlay, LogLevel.Warning, $"Resizing the working overlay failed ({ex.GetType().Name})");
            }
        }
        if (startedAt is { } reareaded)
        {
            StartWarmUpTick(panel, reareaded);
            if (wasWarmingUp) AnnounceWarmUp(panel, reareaded);
        }
        else
        {
            StopWarmUpTick();
            panel.Surface.SetStatusText("Still working…", announce: true);
        }
        _log?.Log(LogCategory.Overlay, LogLevel.Trace, $"Working overlay warm-up changed; warmingUp={startedAt is not null}");
    }

    public void ClearWorking()
    {
        StopWarmUpTick();
        Close(ref _working);
    }

    private void OpenWorking(MonitorId monitor, AppSettings settings, DateTimeOffset? warmUpStartedAt, bool slow)
    {
        ClearWorking();
        if (Find(monitor) is not { } geometry)
        {
            _log?.Log(LogCategory.Overlay, LogLevel.Warning, "Could not show the working overlay: the monitor is unavailable");
            return;
        }
        var now = _clock.UtcNow;
        // With no warm-up, the time left is 0 and the progress is 0.
        var warmUp = warmUpStartedAt is { } since ? new TextRecognitionWarmUp.Preparing(since) : null;
        var model = new OverlayPanelModel
        {
            Kind = warmUp is null ? OverlayKind.Working : OverlayKind.WarmingUp,
            HeaderTitle = "ValneLio",
            HeaderLabel = "Working",
            Text = "Still working…",
            WarmUpTimeLeft = TextRecognitionWarmUpCopy.TimeLeft(warmUp?.SecondsRemaining(now) ?? 0),
            WarmUpProgress = warmUp?.Progress(now) ?? 0,
            Plate = ResultPlate(settings),
            Dark = settings.UseDarkAppearance,
            Interactivity = OverlayInteractivity.None,
            ReduceMotion = _a11y.ReduceMotion
        };
        var panel = Open(model, geometry, settings.OverlayPosition);
        if (panel is null) return;
        _working = panel;
        _workingSlow = slow;
        _workingWarmUpStartedAt = warmUpStartedAt;
        _workingMonitor = monitor;
        _workingPosition = settings.OverlayPosition;
        if (warmUpStartedAt is { } opened)
        {
            StartWarmUpTick(panel, opened);
            AnnounceWarmUp(panel, opened);
        }
        else
        {
            panel.Surface.SetStatusText("Still working…", announce: true);
        }
        _log?.Log(LogCategory.Overlay, LogLevel.Trace, $"Showing working overlay; warmingUp={warmUpStartedAt is not null} slow={slow}");
    }

    /// <summary>
    /// The first accessibility announcement for a warm-up the user is waiting on, so the time left is spoken once
    /// when it appears instead of never.
    /// </summary>
    private void AnnounceWarmUp(Panel panel, DateTimeOffset startedAt)
    {
        // A warm-up that reports no seconds remaining is announced as 0.
        int seconds = new TextRecognitionWarmUp.Preparing(startedAt).SecondsRemaining(_clock.UtcNow) ?? 0;
        panel.Surface.Announce(TextRecognitionWarmUpCopy.OverlayAnnouncement(seconds), assertive: true);
    }

    private void StartWarmUpTick(Panel panel, DateTimeOffset startedAt)
    {
        // Only one warm-up timer runs at a time. It is also kept with the panel, so closing the
        // panel stops it.
        StopWarmUpTick();
        var warmUp = new TextRecognitionWarmUp.Preparing(startedAt);
        void Timer()
        {
            if (panel.Closed) return;
            var now = _clock.UtcNow;
            int seconds = warmUp.SecondsRemaining(now) ?? 0;
            panel.Surface.SetWarmUpProgress(TextRecognitionWarmUpCopy.TimeLeft(seconds), warmUp.Progress(now));
        }

        // Runs once at once, so the first values show before a full interval passes.
        Timer();
        _warmUpTick = _scheduler.Every(WarmUpTickInterval, Timer);
        panel.Timers.Add(_warmUpTick);
    }

    private void StopWarmUpTick()
    {
        _warmUpTick?.Dispose();
        _warmUpTick = null;
    }

    // ---- Results and errors ----------------------------------------------------

    public void ShowResult(MonitorId monitor, AnalysisResult result, AppSettings settings, bool copied) =>
        ShowResult(monitor, result, settings, copied, holdKeysUntilInteraction: false);

    public void ShowResult(MonitorId monitor, AnalysisResult result, AppSettings settings, bool copied, bool holdKeysUntilInteraction)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(settings);
        // Closing the old card and opening the new one happen in one batch. The tray sees at most
        // one visibility change, and none when a result replaces a result.
        using var _ = BatchVisibility();
        // Detaching the stream first makes a stream still writing to the old card stop reporting
        // itself open.
        _activeStream = null;
        ClearWorking();
        CloseResult();
        if (Find(monitor) is not { } geometry)
        {
            _log?.Log(LogCategory.Overlay, LogLevel.Warning, "Could not show the result overlay: the monitor is unavailable");
            return;
        }

        var kind = OverlayCopy.KindFor(result.Kind);
        if (kind == OverlayKind.Leetcode)
        {
            ShowCodingResult(monitor, geometry, result, settings, holdKeysUntilInteraction);
            return;
        }

        var duration = OverlayPlan.Duration(kind, settings);
        var countdown = new Countdown(duration);
        var owner = new object();
        // Here escape is true when the kind wants the global Esc but it could not be registered.
        // The card then shows its close button and hints at it instead of Esc. This is the
        // opposite sense from the confirmation card, where escape means the key was acquired.
        bool escape = OverlayPlan.GlobalEscape(kind, settings) && !_escape.Acquire(owner);
        bool alwaysShown = escape || OverlayPlan.ShowsCloseButton(kind, settings);
        var model = new OverlayPanelModel
        {
            Kind = kind,
            HeaderTitle = OverlayCopy.HeaderTitle(result.Kind),
            HeaderLabel = OverlayCopy.HeaderLabel(result.Kind),
            LabelTone = CardLabelTone.Accent,
            Text = result.Result,
            Announcement = OverlayCopy.Announcement(result.Kind, result.Result),
            Plate = ResultPlate(settings),
            Dark = settings.UseDarkAppearance,
            TextScale = OverlayTextScaling.Factor(settings.OverlayTextScale),
            ControlsAlwaysShown = alwaysShown,
            DismissHint = escape ? "Use the close button" : OverlayPlan.DismissHint(kind, settings),
            HasCountdownBar = duration is not null,
            Readout = countdown.Readout,
            Footer = copied ? OverlayFooter.Copied : OverlayFooter.OffersCopy,
            ShowsClose = alwaysShown,
            EscapeCloses = OverlayPlan.GlobalEscape(kind, settings) && !escape,
            Interactivity = settings.OverlayClickThrough ? OverlayInteractivity.ControlsOnly : OverlayInteractivity.Plate,
            ReduceMotion = _a11y.ReduceMotion,
            Expandable = true
        };
        var panel = Open(model, geometry, settings.OverlayPosition, owner);
        if (panel is null) return;
        panel.Monitor = monitor;
        panel.Countdown = countdown;
        panel.ExtendOnHover = settings.ExtendOnHover;
        // When Esc could not be registered, a plate click does not dismiss the card; only its
        // close button does.
        panel.ClickDismisses = !escape && OverlayPlan.ClickDismisses(kind, settings);
        panel.IsUserResult = true;
        panel.CopyText = result.Result;
        var text = result.Result;
        bool hasCountdown = duration is not null;
        double textScale = OverlayTextScaling.Factor(settings.OverlayTextScale);
        SetResult(panel);
        // The measurer is read when measuring. Without one the card never offers to expand.
        InstallCard(panel, settings, (work, zoom) => _measurer is { } measurer
            ? OverlayCardExpansion.ResultCardSize(text, kind, textScale, zoom, hasCountdown, work, measurer)
            : null);
        _log?.Log(LogCategory.Overlay, LogLevel.Information, $"Showing result overlay; kind={kind} seconds={duration?.TotalSeconds ?? 0:0} escape={_escape.IsHeld} clickThrough={settings.OverlayClickThrough}");
    }

    private void ShowCodingResult(MonitorId monitor, MonitorGeometry geometry, AnalysisResult result, AppSettings settings, bool holdKeysUntilInteraction)
    {
        // The finished answer goes through the same stream type a live answer uses, so both paths
        // end in the same card.
        var stream = new LeetCodeAnswerStream(_clock);
        stream.Finish(result.Result);
        var panel = OpenCodingCard(monitor, geometry, settings, stream, result.QuestionTitle, writing: false, holdKeysUntilInteraction);
        if (panel is null) return;
        StartLeetCodeCountdown(panel, settings);
        _log?.Log(LogCategory.Overlay, LogLevel.Information,
            $"Showing result overlay; kind={OverlayKind.Leetcode} seconds={panel.Countdown?.Remaining?.TotalSeconds ?? 0:0} escape={_escape.IsHeld} clickThrough={settings.OverlayClickThrough}");
    }

    /// <summary>Builds one coding card panel: the solution model, the card itself, and the surface. Null when the window cannot open.</summary>
    private Panel? OpenCodingCard(MonitorId monitor, MonitorGeometry geometry, AppSettings settings,
        LeetCodeAnswerStream stream, string? questionTitle, bool writing, bool holdKeysUntilInteraction = false)
    {
        // Kept when a user has just taken the copy's card, so its keys wait with them instead of by the middle
        // of the page. Everything else about the card opens and moves as usual.
        object? owner = holdKeysUntilInteraction ? null : new object();
        // Same inverted sense as in ShowResult: true only when Esc is wanted for an owned card and
        // another holder already has it. With no owner, nothing is acquired here; TakeCardKeys
        // acquires it later.
        bool escape = owner is not null && OverlayPlan.GlobalEscape(OverlayKind.Leetcode, settings) && !_escape.Acquire(owner);
        if (owner is not null)
        {
            // If the step keys cannot be registered, the Esc just acquired is released and the
            // exception leaves this method, so no card opens holding half its keys.
            try { _stepKeys.Register(); }
            catch { _escape.Release(owner); throw; }
        }
        var coding = new CodingCardModel(stream, _stepHints, _scheduler, log: _log) { QuestionTitle = questionTitle, ArrowKeysHeld = owner is not null && _stepKeys.HoldsArrowKeys };
        var model = new OverlayPanelModel
        {
            Kind = OverlayKind.Leetcode,
            HeaderTitle = coding.Title,
            HeaderLabel = coding.CurrentLabel,
            LabelTone = CardLabelTone.Accent,
            Text = "",
            Announcement = writing ? "" : OverlayCopy.Announcement(ResultKind.Leetcode, "", coding.ArrowKeysHeld),
            Plate = ResultPlate(settings),
            Dark = settings.UseDarkAppearance,
            TextScale = CodingCardMetrics.TextScale(settings.OverlayTextScale),
            ControlsAlwaysShown = true,
            DismissHint = "",
            HasCountdownBar = false,
            Readout = null,
            Footer = OverlayFooter.None,
            ShowsClose = true,
            EscapeCloses = OverlayPlan.GlobalEscape(OverlayKind.Leetcode, settings) && !escape,
            Interactivity = settings.OverlayClickThrough ? OverlayInteractivity.ControlsOnly : OverlayInteractivity.Plate,
            ReduceMotion = _a11y.ReduceMotion,
            Coding = coding,
            Expandable = true
        };

        var panel = Open(model, geometry, settings.OverlayPosition, owner);
        if (panel is null)
        {
            // Undoes the step key registration. Open has already released the Esc owner when the
            // window failed.
            if (owner is not null) _stepKeys.Unregister();
            coding.Dispose();
            return null;
        }
        panel.Monitor = monitor;
        panel.ExtendOnHover = settings.ExtendOnHover;
        panel.ClickDismisses = false;
        panel.IsUserResult = true;
        panel.Coding = coding;
        panel.StepKeysHeld = owner is not null;
        // The pending record remembers whether the card should also take the global Esc once the
        // user takes it.
        if (holdKeysUntilInteraction)
        {
            _pendingCardKeys = new PendingCardKeys(
                panel,
                OverlayPlan.GlobalEscape(OverlayKind.Leetcode, settings));
        }
        // Any use, not only a step change, gives the card away: copying a block, scrolling a box, switching
        // between Solution and Approach. The clipboard comes back once no one else is taking it.
        coding.Interacted += () => TakeCardKeys(panel);
        coding.CurrentIndexChanged += index => { if (!panel.Closed) panel.Surface.Announce(coding.StepAnnouncement(index), assertive: true); };

        SetResult(panel);
        // Mid-stream text already established the panel's height before the finished answer is measured.
        double textScale = CodingCardMetrics.TextScale(settings.OverlayTextScale);
        InstallCard(panel, settings, (work, zoom) =>
        {
            if (_measurer is not { } measurer) return null;
            var steps = coding.Solution.Steps;
            // The raw stream text is measured only when no steps were parsed and the answer was
            // not cut off.
            string? fallback = steps.Count == 0 && coding.Phase != LeetCodeStreamPhase.CutOff ? coding.Stream.Text : null;
            return CodingCardExpandedSize.Expanded(steps, fallback, textScale, zoom, work, measurer);
        });
        // Every property change asks for a measure, and QueueContentChanged folds them into one
        // posted refresh.
        coding.PropertyChanged += (_, _) => QueueContentChanged(panel);
        return panel;
    }

    private void OnStepAction(OverlayStepAction action)
    {
        // Hotkey callbacks may arrive off the main thread and are posted back before reaching the
        // card.
        if (!_main.IsCurrent) { _main.Post(() => OnStepAction(action)); return; }
        CodingCard?.Perform(action);
    }

    /// <summary>
    /// The live display arrangement changed: a system display-settings update or a power management event.
    /// Docking or undocking a laptop raises the latter on its own. The confirmation card and the result card are
    /// checked against the current screens, and the result card is measured and placed again.
    /// </summary>
    public void MonitorsChanged()
    {
        ConfirmMonitorsChanged();
        if (_result is not { Closed: false } panel || panel.Monitor is not { } monitor) return;
        if (Find(monitor) is { } geometry) { ReplaceAfterDisplayChange(panel, geometry); return; }

        using var _ = BatchVisibility();
        // The stream is detached, so a later Finish or Fail sees it as closed and does not reopen
        // a card on the missing display.
        if (_activeStream is not null && ReferenceEquals(_activeStream.Panel, _result)) _activeStream = null;
        CloseResult();
        _log?.Log(LogCategory.Overlay, LogLevel.Information, "Result overlay closed: its monitor went away");
    }

    public void ShowError(MonitorId? monitor, AnalysisFailure failure, AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(failure);
        ArgumentNullException.ThrowIfNull(settings);
        using var _ = BatchVisibility();
        _activeStream = null;
        ClearWorking();
        CloseResult();
        // An unknown or missing display falls back to the primary one. With neither, no error card
        // is shown.
        var geometry = monitor is { } id ? Find(id) : null;
        geometry ??= Primary();
        if (geometry is null) return;

        var countdown = new Countdown(OverlayPlan.Duration(OverlayKind.Error, settings));
        var owner = new object();
        bool escape = OverlayPlan.GlobalEscape(OverlayKind.Error, settings) && !_escape.Acquire(owner);
        var model = new OverlayPanelModel
        {
            Kind = OverlayKind.Error,
            HeaderTitle = OverlayCopy.HeaderTitle(ResultKind.Text, true),
            HeaderLabel = OverlayCopy.HeaderLabel(ResultKind.Text, true),
            LabelTone = CardLabelTone.Destructive,
            Text = failure.Title,
            Detail = failure.Hint.Length == 0 ? null : failure.Hint,
            Announcement = OverlayCopy.ErrorAnnouncement(failure),
            Plate = NoticePlate(),
            Dark = settings.UseDarkAppearance,
            TextScale = 1,
            DismissHint = escape ? "Use the close button" : OverlayPlan.DismissHint(OverlayKind.Error, settings),
            HasCountdownBar = true,
            Readout = countdown.Readout,
            Footer = OverlayFooter.OffersCopy,
            ActionLabel = failure.Action?.Label(),
            ShowsClose = escape || OverlayPlan.ShowsCloseButton(OverlayKind.Error, settings),
            ControlsAlwaysShown = escape || OverlayPlan.ShowsCloseButton(OverlayKind.Error, settings),
            EscapeCloses = !escape,
            Interactivity = OverlayInteractivity.Plate,
            ReduceMotion = _a11y.ReduceMotion
        };
        var panel = Open(model, geometry, settings.OverlayPosition, owner);
        if (panel is null) return;
        // The display actually used is recorded, which may be the primary one and not the one
        // asked for.
        panel.Monitor = geometry.Id;
        panel.Countdown = countdown;
        panel.ExtendOnHover = true;
        panel.ClickDismisses = OverlayPlan.ClickDismisses(OverlayKind.Error, settings);
        panel.CopyText = failure.SupportText;
        panel.Action = failure.Action;
        SetResult(panel);
        InstallCard(panel, settings, null);
        _log?.Log(LogCategory.Overlay, LogLevel.Information, $"Showing error overlay; code={failure.Code ?? "none"}");
    }

    // ---- Account notices -------------------------------------------------------

    /// <summary>
    /// Shown when an analysis or the Live Coding backend turns away a signed-out request, so a signed-out
    /// monitoring session closes visibly and says why. Closes monitoring but not the user's settings: logging
    /// in again starts a fresh session.
    /// </summary>
    public void ShowAuthenticationRequired(MonitorId? monitor, AppSettings settings) =>
        ShowNotice(ref _authNotice, OverlayKind.AuthNotice, monitor is { } id ? Find(id) : null, settings,
            new NoticeCopy("Login required", "Log in to ValneLio to analyze this screen.",
                "Nothing was captured or sent.", "Log in", "Not now"),
            NoticeAction.LogIn);

    /// <summary>Shown after the device-eviction flow logs out. The origin word comes from ConnectionMonitor.EvictedOrigin.</summary>
    public void ShowDeviceEvicted(MonitorId? monitor, AppSettings settings, EvictedOrigin origin) =>
        ShowNotice(ref _evictedNotice, OverlayKind.EvictedNotice, monitor is { } id ? Find(id) : null, settings,
            new NoticeCopy("Signed in elsewhere", "You signed in on another computer.",
                OverlayCopy.EvictedMessage(origin),
                "Log in again", "Not now"),
            NoticeAction.OpenAccount);

    /// <summary>Shown after a manual sign-out. The only signal the user was actually signed out is the tray turned grey.</summary>
    public void ShowSignedOutNotice(AppSettings settings) =>
        ShowNotice(ref _signedOutNotice, OverlayKind.SignedOutNotice, _monitors.MonitorUnderPointer(), settings,
            new NoticeCopy("Signed out", "You’ve been signed out. Sign in again to keep using ValneLio.", null, "OK", null),
            NoticeAction.Dismiss);

    private void ShowNotice(ref Panel? slot, OverlayKind kind, MonitorGeometry? preferred, AppSettings settings,
        NoticeCopy copy, NoticeAction action)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Monitoring has just closed for one of these reasons, so its working overlay goes too; anything else
        // would keep saying "Getting ready…" while analysis is already turned away.
        ClearWorking();
        if (slot is not null) return;
        var geometry = preferred ?? Primary();
        if (geometry is null) return;
        var model = new OverlayPanelModel
        {
            Kind = kind,
            HeaderTitle = "ValneLio",
            HeaderLabel = copy.Label,
            LabelTone = CardLabelTone.Plain,
            Text = copy.Title,
            Message = copy.Message,
            Announcement = copy.Message is null ? copy.Title : $"{copy.Title} {copy.Message}",
            Plate = NoticePlate(),
            Dark = settings.UseDarkAppearance,
            ActionLabel = copy.Button,
            SecondaryActionLabel = copy.Secondary,
            ShowsClose = false,
            Interactivity = OverlayInteractivity.Plate,
            Focusable = true,
            ReduceMotion = _a11y.ReduceMotion
        };
        var panel = Open(model, geometry, settings.OverlayPosition);
        if (panel is null) return;
        panel.Notice = action;
        slot = panel;
        EnsurePoll();
        _log?.Log(LogCategory.Overlay, LogLevel.Information, $"Showing account notice; kind={kind}");
    }

    private sealed record NoticeCopy(string Label, string Title, string? Message, string Button, string? Secondary);
    private enum NoticeAction { Dismiss, LogIn, OpenAccount }

    /// <summary>Removes everything: signing out, a new monitoring session, quitting.</summary>
    public void ClearAll()
    {
        using var _ = BatchVisibility();
        _activeStream = null;
        ClearWorking();
        CloseResult();
        Close(ref _authNotice);
        Close(ref _evictedNotice);
        Close(ref _signedOutNotice);
        ClearCodingConfirm();
        UpdatePoll();
    }

    public void Dispose()
    {
        // Dispose runs only once. A second call does nothing.
        if (_disposed) return;
        _disposed = true;
        _positions.Changed -= OnCardPositionChanged;
        ClearAll();
    }

    // ---- Plumbing --------------------------------------------------------------

    private MonitorGeometry? Find(MonitorId id) => _monitors.All().FirstOrDefault(m => m.Id == id);

    private MonitorGeometry? Primary()
    {
        // Only these two exception types count as "no monitor". Any other error from the locator
        // reaches the caller.
        try { return _monitors.Primary(); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentOutOfRangeException)
        {
            _log?.Log(LogCategory.Overlay, LogLevel.Warning, "Could not show an overlay: no monitor is available");
            return null;
        }
    }

    private OverlayCardPlate ResultPlate(AppSettings s) => OverlayCardPlate.Resolve(s.BackgroundOpacity, _a11y.ReduceTransparency);
    /// <summary>
    /// Notices always use full background opacity, whatever the user's opacity setting. Only the
    /// reduce transparency preference changes them.
    /// </summary>
    private OverlayCardPlate NoticePlate() => OverlayCardPlate.Resolve(100, _a11y.ReduceTransparency);

    /// <summary>Opens a window for one overlay, or null when Windows refuses to create it.</summary>
    private Panel? Open(OverlayPanelModel model, MonitorGeometry geometry, OverlayPosition position,
        object? escapeOwner = null, Func<SizeD, OverlayFrame>? frameFor = null)
    {
        // Zoom comes from the kind's base size on this display, and the requested text scale is
        // multiplied by it. The unzoomed scale is kept so a later zoom change can rescale from it.
        double zoom = OverlayGeometry.Zoom(OverlayPlan.Size(model.Kind), geometry);
        double baseTextScale = model.TextScale;
        model = model with { Zoom = zoom, TextScale = baseTextScale * zoom };
        SizeD baseSize = OverlayPlan.Size(model.Kind);
        var size = OverlayCardExpansion.Scaled(baseSize, zoom);
        // A caller-supplied frame, as for the confirmation card, replaces the usual anchored
        // placement.
        var frame = frameFor is { } custom ? custom(size) : OverlayGeometry.Frame(size, position, _positions.Anchor, geometry);
        IOverlaySurface? surface = null;
        try
        {
            surface = _surfaces.Create(model, frame);
            var panel = new Panel(model, surface)
            {
                // Controls-only state is retained by the separate polling hit-test; plate state is static.
                AcceptsMouse = model.Interactivity == OverlayInteractivity.Plate,
                ControlsVisible = model.Interactivity != OverlayInteractivity.ControlsOnly,
                LastTick = _clock.UtcNow,
                EscapeOwner = escapeOwner,
                Position = position,
                CardSize = size,
                BaseTextScale = baseTextScale
            };
            // A plate click dismisses only a card that opted in (a result). Device notices keep their button.
            surface.PlateClicked += () =>
            {
                // Any plate click counts as taking the card's keys, even on a card a click does
                // not dismiss.
                if (panel.Closed) return;
                TakeCardKeys(panel);
                if (panel.ClickDismisses) DismissByUser(panel);
            };
            surface.CloseClicked += () => { if (!panel.Closed) DismissByUser(panel); };
            surface.CopyClicked += () => OnCopy(panel);
            // Expanding is honoured only for the current result card.
            surface.ExpandClicked += () => { if (ReferenceEquals(panel, _result)) ToggleCardExpansion(); };
            surface.ActionClicked += () => OnAction(panel);
            surface.SecondaryClicked += () =>
            {
                if (panel.Closed) return;
                if (panel.Confirmation is not null) PressCodingConfirm(code: false);
                else if (panel.Notice is not null) ClosePanel(panel);
            };
            surface.CodeCopyClicked += index => OnCodeCopy(panel, index);
            surface.KeyPressed += key => OnKey(panel, key);
            surface.Show();
            return panel;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Log(LogCategory.Overlay, LogLevel.Warning, $"Could not show the overlay window ({ex.GetType().Name})");
            // A window that failed partway is closed and its Esc registration released, so a
            // failed open leaves neither behind.
            if (surface is not null)
            {
                try { surface.Close(); }
                catch (Exception cleanUp) when (cleanUp is not OutOfMemoryException)
                {
                    _log?.Log(LogCategory.Overlay, LogLevel.Warning, $"Closing a failed overlay window failed ({cleanUp.GetType().Name})");
                }
            }
            if (escapeOwner is not null) _escape.Release(escapeOwner);
            return null;
        }
    }

    private void SetResult(Panel panel)
    {
        _result = panel;
        EnsurePoll();
        NotifyResultVisibility();
    }

    private void NotifyResultVisibility()
    {
        // Inside a batch the report waits, and the outermost Dispose sends it once with the final
        // state.
        if (_visibilityBatch > 0) return;
        bool visible = ResultVisible;
        if (visible == _reportedResultVisible) return;
        _reportedResultVisible = visible;
        ResultVisibilityChanged?.Invoke(visible);
    }

    private VisibilityBatch BatchVisibility()
    {
        _visibilityBatch++;
        return new VisibilityBatch(this);
    }

    /// <summary>
    /// Each batch must be disposed exactly once. The using declarations at the call sites ensure
    /// that, and a second Dispose would unbalance the count.
    /// </summary>
    private readonly struct VisibilityBatch(OverlayController owner) : IDisposable
    {
        public void Dispose()
        {
            owner._visibilityBatch--;
            owner.NotifyResultVisibility();
        }
    }
    private void CloseResult() => Close(ref _result);

    private void Close(ref Panel? slot)
    {
        // The slot is emptied and Closed set before any teardown. Handlers raised while timers,
        // keys and windows are released then see a closed panel, and a re-entrant Close on the
        // same panel returns at once.
        var panel = slot;
        slot = null;
        if (panel is null || panel.Closed) return;
        panel.Closed = true;
        foreach (var timer in panel.Timers) timer.Dispose();
        panel.CopyReset?.Dispose();
        foreach (var reset in panel.CodeCopyResets.Values) reset.Dispose();
        panel.CodeCopyResets.Clear();
        // A card that never acquired Esc has no owner and releases nothing.
        if (panel.EscapeOwner is { } owner) _escape.Release(owner);
        if (_pendingCardKeys is { } pending && ReferenceEquals(pending.Panel, panel))
            _pendingCardKeys = null;
        CloseCard(panel);
        if (panel.Coding is { } coding)
        {
            // Step keys are unregistered only if this card registered them, which may not have
            // happened while they were still pending.
            if (panel.StepKeysHeld) _stepKeys.Unregister();
            panel.StepKeysHeld = false;
            coding.Dispose();
        }
        try { panel.Surface.Close(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Log(LogCategory.Overlay, LogLevel.Warning, $"Closing an overlay window failed ({ex.GetType().Name})");
        }
        // The poll stops once no remaining panel needs it.
        UpdatePoll();
        NotifyResultVisibility();
    }

    private void ClosePanel(Panel panel)
    {
        if (ReferenceEquals(panel, _result)) CloseResult();
        else if (ReferenceEquals(panel, _working)) ClearWorking();
        else if (ReferenceEquals(panel, _authNotice)) Close(ref _authNotice);
        else if (ReferenceEquals(panel, _evictedNotice)) Close(ref _evictedNotice);
        else if (ReferenceEquals(panel, _signedOutNotice)) Close(ref _signedOutNotice);
        else if (ReferenceEquals(panel, _confirm)) ClearCodingConfirm();
    }

    private void DismissByUser(Panel panel)
    {
        // IsUserResult and the matching stream are read before closing, because closing clears the
        // slot the stream is compared against.
        bool isUserResult = panel.IsUserResult;
        var matchingStream = _activeStream is { } active && ReferenceEquals(active.Panel, panel) ? active : null;
        ClosePanel(panel);
        if (isUserResult) ResultDismissedByUser?.Invoke();
        // The stream is cleared only if it is still the active one. A ResultDismissedByUser
        // handler may already have begun a new stream.
        if (matchingStream is not null && ReferenceEquals(_activeStream, matchingStream)) _activeStream = null;
    }

    private void OnEscapePressed()
    {
        if (!_main.IsCurrent) { _main.Post(OnEscapePressed); return; }
        // An open confirmation question takes Esc first and is answered as Declined.
        if (_confirm is { Closed: false } && _confirmation is not null)
        {
            ResolveCodingConfirm(LiveCodingDecision.Declined);
            return;
        }
        foreach (var notice in new[] { _authNotice, _evictedNotice, _signedOutNotice })
        {
            // A notice is closed by Esc only while it has the foreground. Otherwise Esc falls
            // through to the result card.
            if (notice is { Closed: false } && HasForeground(notice)) { ClosePanel(notice); return; }
        }
        if (_result is { } result) DismissByUser(result);
    }

    private bool HasForeground(Panel panel)
    {
        try { return panel.Surface.IsForeground; }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Log(LogCategory.Overlay, LogLevel.Warning, $"Reading the foreground window failed ({ex.GetType().Name})");
            return false;
        }
    }

    private void OnCopy(Panel panel)
    {
        if (panel.Closed || panel.CopyText is not { } text) return;
        RaiseCardInteracted(panel);
        long observed;
        // The value WriteText returns is handed on unchanged to CopyWritten.
        try { observed = _clipboard.WriteText(text); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Log(LogCategory.Overlay, LogLevel.Warning, $"Overlay copy failed ({ex.GetType().Name})");
            return;
        }

        CopyWritten?.Invoke(observed);
        // A CopyWritten handler may have closed the card, so the label is not touched after that.
        if (panel.Closed) return;
        panel.Surface.SetCopyLabel("Copied");
        // The earlier reset timer is dropped, so a second copy is not flipped back to "Copy" early
        // by the first timer.
        panel.CopyReset?.Dispose();
        panel.CopyReset = _scheduler.After(OverlayCopy.CopiedFor, () =>
        {
            if (!panel.Closed) panel.Surface.SetCopyLabel("Copy");
        });
    }

    private void OnAction(Panel panel)
    {
        if (panel.Closed) return;
        if (panel.Confirmation is not null) { PressCodingConfirm(code: true); return; }
        var action = panel.Action;
        var noticeAction = panel.Notice;
        // Both actions are read before closing, and the events are raised after, so handlers find
        // the card already gone.
        ClosePanel(panel);
        if (action is { } failureAction) ErrorActionInvoked?.Invoke(failureAction);
        else if (noticeAction == NoticeAction.LogIn) LogInRequested?.Invoke();
        else if (noticeAction == NoticeAction.OpenAccount) ErrorActionInvoked?.Invoke(AnalysisFailureAction.OpenAccount);
    }

    private void OnCodeCopy(Panel panel, int index)
    {
        if (panel.Closed || panel.Coding is not { } coding) return;
        RaiseCardInteracted(panel);
        // The index counts Solution steps only. Index 1 is the second Solution block even when
        // other kinds of steps come between. An index out of range yields null and copies nothing.
        var block = coding.Solution.Steps.Where(s => s.Kind == CodingStepKind.Code).ElementAtOrDefault(index);
        // A block whose code is still being written is not copied.
        if (block is not { CodeClosed: true }) return;

        long observed;
        try { observed = _clipboard.WriteText(block.Code); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Log(LogCategory.Overlay, LogLevel.Warning, $"Code box copy failed ({ex.GetType().Name})");
            return;
        }
        CopyWritten?.Invoke(observed);
        _log?.Log(LogCategory.Overlay, LogLevel.Information, $"Copied a code block from the coding card; index={index}");

        if (panel.Closed) return;
        panel.Surface.SetCodeCopyLabel(index, "Copied");
        panel.Surface.Announce(CodingCardCopy.CopiedCodeName(block.Title), assertive: true);
        // Each code block has its own reset timer, and a new copy replaces that block's earlier
        // timer.
        if (panel.CodeCopyResets.Remove(index, out var old)) old.Dispose();
        panel.CodeCopyResets[index] = _scheduler.After(OverlayCopy.CopiedFor, () =>
        {
            // The timer removes its own entry, so a later copy of the same block does not dispose
            // a timer that has already fired.
            panel.CodeCopyResets.Remove(index);
            if (!panel.Closed) panel.Surface.SetCodeCopyLabel(index, "Copy");
        });
    }

    private void OnKey(Panel panel, OverlayKey key)
    {
        // Only notices take keys. Esc closes the notice, and any other key counts as its main
        // button.
        if (panel.Closed || panel.Notice is null) return;
        if (key == OverlayKey.Escape) { ClosePanel(panel); return; }
        OnAction(panel);
    }

    private IEnumerable<Panel> OpenPanels() =>
        new[] { _working, _result, _authNotice, _evictedNotice, _signedOutNotice, _confirm }.OfType<Panel>().Where(p => !p.Closed);

    private void EnsurePoll()
    {
        // The poll runs only while some open panel takes the pointer or counts down.
        if (_poll is null && OpenPanels().Any(NeedsPoll)) _poll = _scheduler.Every(Countdown.TickInterval, Tick);
    }

    private void UpdatePoll()
    {
        if (_poll is not null && !OpenPanels().Any(NeedsPoll))
        {
            _poll.Dispose();
            _poll = null;
        }
    }

    /// <summary>
    /// A working overlay has no interactivity and no countdown, so on its own it never keeps the
    /// poll running.
    /// </summary>
    private static bool NeedsPoll(Panel p) => p.Model.Interactivity != OverlayInteractivity.None || p.Countdown is not null;

    /// <summary>Hand visibility, optional click-through, and countdown state. No animation.</summary>
    internal void Tick()
    {
        var now = _clock.UtcNow;
        PointI? pointer;
        // When the pointer cannot be read, the pass runs as if the pointer were away from every
        // card.
        try { pointer = _pointer(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { pointer = null; }

        // The panels are read into a list first, because ClosePanel on an expired countdown nulls
        // the fields OpenPanels reads from.
        foreach (var panel in OpenPanels().ToList())
        {
            // A panel closed earlier in this same pass, for example by a handler, is skipped.
            if (panel.Closed) continue;
            var mode = panel.Model.Interactivity;

            // ControlsOnly handlers are captured once and never replaced, so hit-test the live geometry each poll.
            var interactive = mode == OverlayInteractivity.ControlsOnly ? panel.Surface.InteractiveRegions() : Array.Empty<RectI>();
            var step = ClickThroughRegions.Step(
                mode, ref panel.Hover, pointer, panel.Surface.PlateBounds, interactive, now);

            panel.PointerOver = step.PointerOverPlate;
            // Merely resting the pointer on the plate counts as taking the card's pending keys.
            if (step.PointerOverPlate) TakeCardKeys(panel);
            if (step.ControlsVisible != panel.ControlsVisible)
            {
                panel.ControlsVisible = step.ControlsVisible;
                panel.Surface.SetControlsVisible(step.ControlsVisible);
            }
            // Cards with no interactivity never change whether they accept the mouse.
            if (mode != OverlayInteractivity.None && step.AcceptsMouse != panel.AcceptsMouse)
            {
                panel.AcceptsMouse = step.AcceptsMouse;
                panel.Surface.SetAcceptsMouse(step.AcceptsMouse);
            }
            if (panel.Tab is not null) TabTick(panel, pointer, now);

            if (panel.Countdown is { } countdown)
            {
                // Elapsed time is measured from LastTick. Starting a countdown resets LastTick, so
                // time before the countdown existed is not counted.
                var delta = now - panel.LastTick;
                panel.LastTick = now;
                // Pauses on the plate, on a control under the pointer, and while dragging.
                bool paused = panel.ExtendOnHover && (panel.PointerOver || panel.PointerOnTab) || CardBusy(panel);
                countdown.Advance(delta, paused);
                if (countdown.Expired)
                {
                    ClosePanel(panel);
                    continue;
                }
                panel.Surface.SetCountdown(countdown.Readout, countdown.Fraction, countdown.Paused);
            }
        }
    }

    /// <summary>One overlay window and what it is showing.</summary>
    private sealed class Panel(OverlayPanelModel model, IOverlaySurface surface)
    {
        public OverlayPanelModel Model { get; } = model;
        public IOverlaySurface Surface { get; } = surface;
        public List<IDisposable> Timers { get; } = new();
        public Countdown? Countdown { get; set; }
        public bool ExtendOnHover { get; set; }
        public bool ClickDismisses { get; set; }
        public bool IsUserResult { get; set; }
        public NoticeAction? Notice { get; set; }
        public CodingCardModel? Coding { get; set; }
        public MonitorId? Monitor { get; set; }
        public Dictionary<int, IDisposable> CodeCopyResets { get; } = new();
        public string? CopyText { get; set; }
        public AnalysisFailureAction? Action { get; set; }
        public object? EscapeOwner { get; set; }
        public bool StepKeysHeld { get; set; }
        public IDisposable? CopyReset { get; set; }
        public bool AcceptsMouse { get; set; }
        public bool ControlsVisible { get; set; }
        public bool PointerOver { get; set; }
        public DateTimeOffset LastTick { get; set; }
        public bool Closed { get; set; }
        public OverlayPosition Position { get; set; }
        public SizeD CardSize { get; set; }
        public double BaseTextScale { get; set; } = 1;
        public IOverlayCardTab? Tab { get; set; }
        public bool TabVisible { get; set; }
        public bool PointerOnTab { get; set; }
        public CardExpansion? Expansion { get; set; }
        public LiveCodingConfirmation? Confirmation { get; set; }
        /// <summary>
        /// These are fields, not properties, because Tick passes Hover by ref and C# cannot take a
        /// ref to a property.
        /// </summary>
        public HoverReveal Hover;
        public HoverReveal TabHover;
    }

    /// <summary>A drag in progress: the card follows the mouse until the button lifts.</summary>
    private sealed class CardDrag(Panel panel, RectI start, IReadOnlyList<MonitorGeometry> monitors, int? index)
    {
        public Panel Panel { get; } = panel;
        public RectI Start { get; } = start;
        public IReadOnlyList<MonitorGeometry> Monitors { get; } = monitors;
        /// <summary>The display the card is hanging over, which never drops to none while one is on screen.</summary>
        public int? Index { get; set; } = index;
        public int TranslationX { get; set; }
        public int TranslationY { get; set; }
    }

    /// <summary>
    /// The card sliding from one size to another. The generation lets a new resize retire an animation that
    /// has not ended yet.
    /// </summary>
    private sealed record CardResize(Panel Panel, int Generation, OverlayFrame Target, MonitorGeometry Geometry);

    /// <summary>
    /// Keys a card is waiting to claim the moment the user takes it. Escape says whether it takes the global
    /// Esc as well as the step keys.
    /// </summary>
    private sealed record PendingCardKeys(Panel Panel, bool Escape);

    /// <summary>A coding card that shows its answer as it streams in.</summary>
    private sealed class StreamingLeetCodeResult : IStreamingResult
    {
        private readonly OverlayController _owner;
        private readonly MonitorId _monitor;
        private readonly AppSettings _settings;
        private readonly LeetCodeAnswerStream _stream;
        private readonly bool _holdKeysUntilInteraction;
        private int _renderQueued;
        private bool _closed;
        private DateTimeOffset _lastProgress;

        public LeetCodeAnswerStream Answer => _stream;

        public StreamingLeetCodeResult(OverlayController owner, MonitorId monitor, AppSettings settings, bool holdKeysUntilInteraction = false)
        {
            _owner = owner;
            _monitor = monitor;
            _settings = settings;
            _holdKeysUntilInteraction = holdKeysUntilInteraction;
            // The test delay is read when the stream is created. Changing StreamDelay later does
            // not affect a stream already running.
            _stream = new LeetCodeAnswerStream(owner._clock, delay: owner.StreamDelay);
            _stream.Published += OnPublished;
            _lastProgress = owner._clock.UtcNow;
        }

        public Panel? Panel { get; set; }
        /// <summary>
        /// A stream is open only while it is the controller's active stream, so replacing or
        /// clearing it silently stops its updates.
        /// </summary>
        public bool IsOpen => !_closed && ReferenceEquals(_owner._activeStream, this);

        public void Append(string text)
        {
            if (!IsOpen || string.IsNullOrEmpty(text)) return;
            _stream.Append(text);
        }

        public void Finish(AnalysisResult result, bool copied)
        {
            ArgumentNullException.ThrowIfNull(result);
            if (!IsOpen) return;
            // The stream is marked closed and detached before ShowResult, which would otherwise
            // treat it as the active stream it is replacing.
            _closed = true;
            _owner._activeStream = null;
            _stream.Finish(result.Result);
            // A non-coding result, or a streaming card that is gone, is shown afresh through
            // ShowResult.
            if (Panel is not { Closed: false } panel || result.Kind != ResultKind.Leetcode)
            {
                _owner.ShowResult(_monitor, result, _settings, copied, _holdKeysUntilInteraction);
                return;
            }
            if (panel.Coding is { } coding) { coding.QuestionTitle = result.QuestionTitle; coding.Refresh(); }
            _owner.StartLeetCodeCountdown(panel, _settings);
            panel.Surface.Announce(OverlayCopy.Announcement(ResultKind.Leetcode, result.Result, panel.Coding?.ArrowKeysHeld ?? false), assertive: false);
            _owner._log?.Log(LogCategory.Overlay, LogLevel.Information, "Streaming coding answer finished");
        }

        public void Fail(string message)
        {
            if (!IsOpen) return;
            _closed = true;
            _owner._activeStream = null;
            _stream.Fail();
            if (Panel is not { Closed: false } panel) return;
            panel.Coding?.Refresh();
            _owner.StartLeetCodeCountdown(panel, _settings);
            panel.Surface.Announce("The answer was cut off. Try again.", assertive: false);
            _owner._log?.Log(LogCategory.Overlay, LogLevel.Information, "Streaming coding answer was cut off");
        }

        private void OnPublished(string _)
        {
            // Published can fire off the main thread. The exchange lets only the first publish
            // since the last render post a RenderLatest, so a burst of text costs one render.
            if (Interlocked.Exchange(ref _renderQueued, 1) == 0) _owner._scheduler.Post(RenderLatest);
        }

        private void RenderLatest()
        {
            // The flag is cleared before rendering, so text published while this render runs posts
            // another one and is not lost.
            Volatile.Write(ref _renderQueued, 0);
            if (!IsOpen || Panel is not { Closed: false } panel) return;
            panel.Coding?.Refresh();
            var now = _owner._clock.UtcNow;
            // The "still writing" announcement is spoken at most once per StreamingProgressEvery.
            if (now - _lastProgress >= OverlayCopy.StreamingProgressEvery)
            {
                _lastProgress = now;
                panel.Surface.Announce("Still writing the LeetCode solution", assertive: true);
            }
        }
    }

    public IStreamingResult BeginStreamingResult(MonitorId monitor, AppSettings settings) =>
        BeginStreamingResult(monitor, settings, holdKeysUntilInteraction: false);

    public IStreamingResult BeginStreamingResult(MonitorId monitor, AppSettings settings, bool holdKeysUntilInteraction)
    {
        ArgumentNullException.ThrowIfNull(settings);
        using var _ = BatchVisibility();
        _activeStream = null;
        ClearWorking();
        CloseResult();
        var stream = new StreamingLeetCodeResult(this, monitor, settings, holdKeysUntilInteraction);
        _activeStream = stream;
        stream.Panel = OpenStreamingPanel(monitor, settings, stream.Answer, holdKeysUntilInteraction);
        return stream;
    }

    private Panel? OpenStreamingPanel(MonitorId monitor, AppSettings settings, LeetCodeAnswerStream answer, bool holdKeysUntilInteraction)
    {
        if (Find(monitor) is not { } geometry)
        {
            _log?.Log(LogCategory.Overlay, LogLevel.Warning, "Could not show the streaming overlay: the monitor is unavailable");
            return null;
        }
        var panel = OpenCodingCard(monitor, geometry, settings, answer, null, writing: true, holdKeysUntilInteraction: holdKeysUntilInteraction);
        if (panel is null) return null;
        panel.Surface.Announce("Writing the LeetCode solution", assertive: true);
        _log?.Log(LogCategory.Overlay, LogLevel.Information, $"Showing streaming coding overlay; escape={_escape.IsHeld} clickThrough={settings.OverlayClickThrough}");
        return panel;
    }

    private void StartLeetCodeCountdown(Panel panel, AppSettings settings)
    {
        // The countdown starts only once the answer is finished or cut off. While it streams, the
        // coding card does not time out.
        panel.Countdown = new Countdown(OverlayPlan.Duration(OverlayKind.Leetcode, settings));
        panel.LastTick = _clock.UtcNow;
        EnsurePoll();
    }
}
