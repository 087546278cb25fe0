using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using ValneLio.Core.Settings;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// Slides a page's content in from the direction it lives in the strip, and fades out and collapses
/// pages that are leaving.
///
/// Leaving content is not hit-testable while it fades, and it is collapsed once the fade completes
/// instead of only being left transparent, so it stops taking pointer input.
/// </summary>
public static class ContentSlide
{
  /// <summary>
  /// Keyed weakly, so an entry never keeps its element alive. This table holds the entry glide that
  /// is still running for each element.
  /// </summary>
  private static readonly ConditionalWeakTable<UIElement, Storyboard> s_running = new();
  /// <summary>
  /// Holds the exit fade for each page that is still leaving. A page counts as leaving only while
  /// it has an entry here.
  /// </summary>
  private static readonly ConditionalWeakTable<UIElement, Storyboard> s_leaving = new();

  /// <summary>Shows exactly one page and collapses the rest, fading out the visible ones when animated.</summary>
  public static void Switch(IEnumerable<UIElement> pages, UIElement shown, bool animate)
  {
    ArgumentNullException.ThrowIfNull(pages);

    foreach (var page in pages)
    {
      if (ReferenceEquals(page, shown))
      {
        // A page shown again mid-fade gets its opacity and hit-testing back. Its fade is also
        // dropped from the table, so that fade's Completed will not collapse it.
        StopLeaving(page);
        page.Visibility = Visibility.Visible;
      }
      else if (!s_leaving.TryGetValue(page, out _) && page.Visibility == Visibility.Visible)
      {
        // Pages already leaving are skipped above, so their fade is not restarted.
        if (animate) Leave(page);
        else page.Visibility = Visibility.Collapsed;
      }
    }
  }

  public static bool AnyLeaving(IEnumerable<UIElement> pages) =>
    pages.Any(p => s_leaving.TryGetValue(p, out _));

  private static void Leave(UIElement page)
  {
    // A running entry glide also drives Opacity and would fight the fade. It is stopped and X is
    // reset so the page fades from where it rests.
    if (s_running.TryGetValue(page, out var running))
    {
      running.Stop();
      s_running.Remove(page);
      if (page.RenderTransform is TranslateTransform t) t.X = 0;
    }

    page.IsHitTestVisible = false;

    var fade = new DoubleAnimation
    {
      To = 0,
      Duration = new Duration(ContentSlideLogic.ExitDuration),
      EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
    };
    Storyboard.SetTarget(fade, page);
    Storyboard.SetTargetProperty(fade, nameof(UIElement.Opacity));

    var board = new Storyboard();
    board.Children.Add(fade);
    board.Completed += (_, _) =>
    {
      // Only the board still registered may collapse the page. A board that was replaced, or
      // dropped when the page was shown again, does nothing here.
      if (!s_leaving.TryGetValue(page, out var current) || !ReferenceEquals(current, board)) return;
      Collapse(page);
    };
    // Registered before Begin so the Completed check above finds it.
    s_leaving.AddOrUpdate(page, board);
    board.Begin();
  }

  private static void Collapse(UIElement page)
  {
    page.Visibility = Visibility.Collapsed;
    // Runs after Visibility is set. Stopping the fade releases Opacity and restores it to 1, so
    // the next show starts fully opaque and hit-testable.
    StopLeaving(page);
  }

  private static void StopLeaving(UIElement page)
  {
    if (!s_leaving.TryGetValue(page, out var running)) return;
    s_leaving.Remove(page);
    running.Stop();
    page.Opacity = 1;
    page.IsHitTestVisible = true;
  }

  /// <summary>Plays the glide for <paramref name="element"/> coming in from <paramref name="direction"/>.</summary>
  public static void Play(UIElement element, SlideDirection direction)
  {
    ArgumentNullException.ThrowIfNull(element);

    // A second Play restarts the glide rather than stacking a second board on the same properties.
    if (s_running.TryGetValue(element, out var previous))
    {
      previous.Stop();
      s_running.Remove(element);
    }

    // Reuses an existing TranslateTransform; any other transform is replaced.
    if (element.RenderTransform is not TranslateTransform translate)
    {
      translate = new TranslateTransform();
      element.RenderTransform = translate;
    }

    translate.X = 0;
    element.Opacity = 1;

    var board = new Storyboard();
    var reduce = ValneLioTheme.ReduceMotion;
    var delay = ContentSlideLogic.EntryDelay;

    // Held at 0 through the entry delay instead of sliding and fading from frame one.
    var fade = new DoubleAnimationUsingKeyFrames();
    // Two discrete frames hold Opacity at 0 from the start until the delay ends.
    fade.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = 0 });
    fade.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = delay, Value = 0 });

    if (reduce)
      // A straight fade with no travel.
      fade.KeyFrames.Add(new EasingDoubleKeyFrame
      {
        KeyTime = delay + ContentSlideLogic.ReducedFadeDuration,
        Value = 1,
        EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut },
      });
    else
      fade.KeyFrames.Add(Glide(delay, 1));
    Storyboard.SetTarget(fade, element);
    Storyboard.SetTargetProperty(fade, nameof(UIElement.Opacity));
    board.Children.Add(fade);

    if (!reduce)
    {
      var offset = ContentSlideLogic.EntryOffset(direction);

      var slide = new DoubleAnimationUsingKeyFrames();
      // The offset is held through the delay so the content does not move before it starts to fade
      // in.
      slide.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = offset });
      slide.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = delay, Value = offset });
      slide.KeyFrames.Add(Glide(delay, 0));

      Storyboard.SetTarget(slide, translate);
      Storyboard.SetTargetProperty(slide, "X");
      board.Children.Add(slide);
    }

    board.Completed += (_, _) =>
    {
      // A later Play on the same element cancels this board. Only the current one clears its entry.
      if (!s_running.TryGetValue(element, out var current) || !ReferenceEquals(current, board)) return;
      board.Stop();
      s_running.Remove(element);

      // Left at identity. An end state that differs from the animation target is held by the animated
      // property itself, which then refuses to accept any direct update.
      translate.X = 0;
      element.Opacity = 1;
    };

    // Registered before Begin so only this board passes the Completed check.
    s_running.AddOrUpdate(element, board);
    board.Begin();
  }

  /// <summary>
  /// Reaches <paramref name="to"/> at <paramref name="delay"/> plus the slide duration, following the
  /// glide key spline.
  /// </summary>
  private static SplineDoubleKeyFrame Glide(TimeSpan delay, double to) => new()
  {
    KeyTime = delay + ContentSlideLogic.Duration,
    Value = to,
    KeySpline = new KeySpline
    {
      ControlPoint1 = new global::Windows.Foundation.Point(
        CubicBezierEasing.Glide.X1,
        CubicBezierEasing.Glide.Y1),
      ControlPoint2 = new global::Windows.Foundation.Point(
        CubicBezierEasing.Glide.X2,
        CubicBezierEasing.Glide.Y2),
    },
  };
}
