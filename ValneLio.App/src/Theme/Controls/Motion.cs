/*
 * Builds keyframe animations that move one double property to one value along a cubic bezier. Key
 * turns a four-number curve into a spline key frame, and Ease wraps one such frame in an animation
 * already bound to its target and property name, ready to add to a storyboard.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// The motion grammar in the site's own vocabulary — a single bezier segment to
/// a single destination value.
/// </summary>
internal static class Motion
{
    public static SplineDoubleKeyFrame Key(double value, TimeSpan at, (double, double, double, double) curve) => new()
    {
        KeyTime = at,
        Value = value,
        KeySpline = new KeySpline
        {
            ControlPoint1 = new Point(curve.Item1, curve.Item2),
            ControlPoint2 = new Point(curve.Item3, curve.Item4),
        },
    };

    /// <summary>
    /// BeginTime is set only when begin is given, so no delay leaves the storyboard default. Set
    /// dependent for properties that the framework will not animate without
    /// EnableDependentAnimation, such as a stroke dash offset.
    /// </summary>
    public static DoubleAnimationUsingKeyFrames Ease(
        DependencyObject target, string property, double to,
        TimeSpan duration, (double, double, double, double) curve,
        TimeSpan? begin = null, bool dependent = false)
    {
        var animation = new DoubleAnimationUsingKeyFrames { EnableDependentAnimation = dependent };

        if (begin.HasValue)
        {
            animation.BeginTime = begin.Value;
        }

        animation.KeyFrames.Add(Key(to, duration, curve));

        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);

        return animation;
    }
}
