using ValneLio.Core.Analysis;
using ValneLio.Core.Models;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;
using ValneLio.Core.Testing.Fakes;
using ValneLio.Windows.Overlay;
using ValneLio.Windows.Startup;

namespace ValneLio.Tests.Desktop;

public sealed class OverlayCardTests
{
    /// <summary>
    /// These are shared by every controller the class builds. Later surfaces and tabs append to the
    /// same lists, so [^1] is always the newest.
    /// </summary>
    private readonly FakeHotKeyRegistrar _keys = new();
    private readonly FakeClipboard _clipboard = new();
    private readonly Surfaces _surfaces = new();

    /// <summary>
    /// Its scheduler never fires on its own, so no timed step can change the card during a test.
    /// </summary>
    private OverlayController Controller(IOverlayCardPositionStore positions) =>
        new(new FakeMonitorLocator(), new FakeAccessibilitySettings { ReduceMotion = true }, _keys, _clipboard,
            new ImmediateMainThread(), new FakeClock(), new Timers(), _surfaces, () => null,
            cardPositions: positions, measurer: new FakeCardTextMeasurer());

    private static void ShowCoding(OverlayController overlay) =>
        overlay.ShowResult(FakeMonitorLocator.DefaultPrimary.Id,
            new AnalysisResult("r1", UiTestingCards.LeetcodeWide, ResultKind.Leetcode, "Two Sum", null), AppSettings.Defaults, copied: false);

    [Fact]
    public void A_coding_card_steps_with_the_step_keys_expands_copies_and_comes_back_where_it_was_dragged()
    {
        using var root = new DataRoot();
        var positions = root.File(ValneLioPaths.OverlayCardPositionFileName);
        // Declared outside the using so the dropped bounds can be compared after the first
        // controller is disposed.
        RectI dropped;
        // The position file is the only thing carried from this controller to the next one.
        using (var overlay = Controller(new JsonFileOverlayCardPositionStore(positions)))
        {
            ShowCoding(overlay);
            var card = overlay.CodingCard!;
            // Needs at least two steps, or pressing Right could not move the index to 1.
            Assert.True(card.StepCount > 1);
            _keys.PressOverlayKey(OverlayStepKey.Right);
            Assert.Equal(1, card.CurrentIndex);
            _keys.PressOverlayKey(OverlayStepKey.Left);
            Assert.Equal(0, card.CurrentIndex);

            var surface = _surfaces.Shown[^1];
            var collapsed = surface.PlateBounds;
            overlay.ToggleCardExpansion();
            Assert.True(overlay.CardExpanded);
            // Compares areas, so the check passes whichever side the expansion grows.
            Assert.True(surface.PlateBounds.Width * surface.PlateBounds.Height > collapsed.Width * collapsed.Height);
            overlay.ToggleCardExpansion();
            Assert.Equal(collapsed, surface.PlateBounds);

            // Raises the surface's code-copy event for block 0; the controller is what writes the
            // clipboard.
            surface.CopyCode(0);
            Assert.StartsWith("class Solution:", _clipboard.Text);
            Assert.Contains("for j in range", _clipboard.Text);

            var tab = _surfaces.Tabs[^1];
            // Moves the tab 600 left and 400 up as one begin, move and end sequence.
            tab.Drag(-600, -400);
            dropped = surface.PlateBounds;
            Assert.NotEqual(collapsed, dropped);
            // A fresh store reads the same anchor from the file, so the drag wrote it to disk, not
            // only to memory.
            Assert.Equal(overlay.CardAnchor, new JsonFileOverlayCardPositionStore(positions).Anchor);
        }

        using var next = Controller(new JsonFileOverlayCardPositionStore(positions));
        ShowCoding(next);
        // The new controller places the card where it was dropped, not at its default spot.
        Assert.Equal(dropped, _surfaces.Shown[^1].PlateBounds);
    }

#pragma warning disable CS0067 // events the program subscribes to that these doubles never raise
    private sealed class Surfaces : IOverlaySurfaceFactory
    {
        public List<Surface> Shown { get; } = [];
        public List<Tab> Tabs { get; } = [];

        public IOverlaySurface Create(OverlayPanelModel model, OverlayFrame frame)
        {
            // Bounds start at the frame's plate. SetFrame keeps them tracking every later frame
            // the controller sends.
            var surface = new Surface { PlateBounds = frame.Plate };
            Shown.Add(surface);
            return surface;
        }

        public IOverlayCardTab? CreateCardTab(bool dark, bool reduceMotion)
        {
            var tab = new Tab();
            Tabs.Add(tab);
            return tab;
        }
    }

    /// <summary>The card's window, as geometry and events.</summary>
    private sealed class Surface : IOverlaySurface
    {
        public RectI PlateBounds { get; set; }
        public bool IsForeground => false;
        /// <summary>
        /// The whole plate counts as interactive.
        /// </summary>
        public IReadOnlyList<RectI> InteractiveRegions() => [PlateBounds];
        public void Show() { }
        public void Close() { }
        public void SetAcceptsMouse(bool accepts) { }
        public void SetControlsVisible(bool visible) { }
        public void SetCountdown(string readout, double fraction, bool paused) { }
        public void SetStatusText(string text, bool announce) { }
        public void SetWorkingKind(OverlayKind kind, OverlayFrame frame) { }
        public void SetWarmUpProgress(string timeLeft, double progress) { }
        public void SetCopyLabel(string label) { }
        public void SetCodeCopyLabel(int index, string label) { }
        public void Announce(string text, bool assertive) { }
        public void SetFrame(OverlayFrame frame) => PlateBounds = frame.Plate;
        public void CopyCode(int index) => CodeCopyClicked?.Invoke(index);
        public event Action? PlateClicked;
        public event Action? CopyClicked;
        public event Action? CloseClicked;
        public event Action? ActionClicked;
        public event Action? SecondaryClicked;
        public event Action<int>? CodeCopyClicked;
        public event Action<OverlayKey>? KeyPressed;
    }

    /// <summary>The drag handle beside the card.</summary>
    private sealed class Tab : IOverlayCardTab
    {
        public event Action? DragBegan;
        public event Action<int, int>? Dragged;
        public event Action? DragEnded;
        public event Action? ResetRequested;
        public RectI Bounds { get; private set; }
        public bool IsDragging { get; private set; }
        public void Place(RectI bounds) => Bounds = bounds;
        /// <summary>
        /// The slide lands at once; the duration is ignored.
        /// </summary>
        public void SlideTo(RectI bounds, TimeSpan duration) => Bounds = bounds;
        public void SetVisible(bool visible) { }
        public void Close() { }

        public void Drag(int dx, int dy)
        {
            // IsDragging is true only while Dragged runs and is already false when DragEnded
            // fires.
            IsDragging = true;
            DragBegan?.Invoke();
            Dragged?.Invoke(dx, dy);
            IsDragging = false;
            DragEnded?.Invoke();
        }
    }
}
