/*
 * Animates a grid row or column size between two lengths and returns a pixel GridLength on each
 * tick. GetCurrentValue resolves the start and end lengths, lifts a zero start, eases the clock's
 * progress if an easing function is set, and interpolates linearly.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace TermitMc.Core.Ui
{
    /// <summary>
    /// Анимация GridLength.
    /// WPF не умеет анимировать GridLength напрямую, поэтому этот
    /// AnimationTimeline интерполирует значение и отдаёт его через
    /// GetCurrentValue в пикселях.
    /// </summary>
    public sealed class GridLengthAnimation : AnimationTimeline
    {
        public static readonly DependencyProperty FromProperty =
            DependencyProperty.Register(nameof(From), typeof(GridLength), typeof(GridLengthAnimation));
        public static readonly DependencyProperty ToProperty =
            DependencyProperty.Register(nameof(To), typeof(GridLength), typeof(GridLengthAnimation));
        public static readonly DependencyProperty EasingFunctionProperty =
            DependencyProperty.Register(nameof(EasingFunction), typeof(IEasingFunction), typeof(GridLengthAnimation));

        public GridLength From
        {
            get => (GridLength)GetValue(FromProperty);
            set => SetValue(FromProperty, value);
        }
        public GridLength To
        {
            get => (GridLength)GetValue(ToProperty);
            set => SetValue(ToProperty, value);
        }
        public IEasingFunction? EasingFunction
        {
            get => (IEasingFunction?)GetValue(EasingFunctionProperty);
            set => SetValue(EasingFunctionProperty, value);
        }

        public override Type TargetPropertyType => typeof(GridLength);

        /// <summary>
        /// Freezable cloning creates new instances through this override.
        /// </summary>
        protected override Freezable CreateInstanceCore() => new GridLengthAnimation();

        public override object GetCurrentValue(object defaultOriginValue, object defaultDestinationValue,
            AnimationClock animationClock)
        {
            // A From or To that is not an absolute pixel length, such as Auto, is replaced by the
            // value the animation system passes in.
            double from = From.IsAbsolute ? From.Value : ((GridLength)defaultOriginValue).Value;
            double to = To.IsAbsolute ? To.Value : ((GridLength)defaultDestinationValue).Value;

            // Из 0 в >0: стартуем не с нуля, а с минимальной ширины (не больше 1 px).
            if (from <= 0 && to > 0) from = Math.Min(to, 1);

            // Progress is null before the clock starts, and the start length is returned. Example:
            // 1 to 200 at progress 0.5 with no easing gives 1 + 199 × 0.5 = 100.5 px.
            double t = animationClock.CurrentProgress ?? 0;
            var easing = EasingFunction;
            if (easing != null) t = easing.Ease(t);
            return new GridLength(from + (to - from) * t, GridUnitType.Pixel);
        }
    }
}
