using System.Windows;
using System.Windows.Media.Animation;

namespace LorraVia.UI;

/// <summary>A damped spring: it overshoots a little and settles, so the pill's collapse lands
/// with some weight instead of stopping dead. The curve is written as it plays, hence EaseIn.</summary>
public sealed class SpringEase : EasingFunctionBase
{
    public SpringEase() => EasingMode = EasingMode.EaseIn;

    /// <summary>How long the spring takes to come to rest. The animation runs exactly this long,
    /// so it ends settled rather than cut off mid-swing.</summary>
    public Duration SettleTime { get; } = new(TimeSpan.FromMilliseconds(450));

    // About 9% past the target at 30% of the way. 2.5π puts a zero of the cosine at t = 1,
    // so the curve ends exactly on 1 and the last frame does not jump.
    protected override double EaseInCore(double t) => 1 - Math.Exp(-7 * t) * Math.Cos(2.5 * Math.PI * t);

    protected override Freezable CreateInstanceCore() => new SpringEase();
}
