/*
 * Attached properties on overlay preview elements start WPF animations when their values change.
 * They cover sprite entry paths, floating hearts, rank pulses, sprite hops, caption fades and a
 * per-role replay of the latest alert. Each callback reads Allowed first, and when it is false it
 * uses a short opacity fade, gentler motion, or no animation at all. Tick properties are int
 * counters: the change callback fires only on a new value, so callers must change the number to
 * replay. Model objects carry one-shot flags (PulsePending, IsNew) that the callbacks clear, and
 * the latest-alert replay reads LatestRole from the same element, so the role has to be set before
 * LatestPlay changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace SOLLERIA.App.UI;

public static class OverlayPreviewMotion
{
    /// <summary>
    /// Key-time fractions (0 to 1 of a timeline's duration) shared by several timelines. LatestPeek
    /// is also the gate time of the overflow sprite entry and the text start in ribbon and lantern
    /// replays, and LatestLift doubles as a height multiplier in the mole rise.
    /// </summary>
    private const double LatestDig = 0.18;
    private const double LatestPeek = 0.34;
    private const double LatestLift = 0.56;

    /// <summary>
    /// Any new Sprite value rebuilds the element's transform group, but the entry animation runs
    /// only while the sprite's IsNew flag is set.
    /// </summary>
    public static readonly DependencyProperty SpriteProperty = DependencyProperty.RegisterAttached(
        "Sprite", typeof(OverlayPreviewSprite), typeof(OverlayPreviewMotion), new PropertyMetadata(null, OnSprite));

    public static readonly DependencyProperty HeartProperty = DependencyProperty.RegisterAttached(
        "Heart", typeof(OverlayPreviewHeart), typeof(OverlayPreviewMotion), new PropertyMetadata(null, OnHeart));

    /// <summary>
    /// Read only by OnCaptionTick and has no change callback, so changing the mode alone animates
    /// nothing; "off" disables caption animation and "slide" adds a horizontal slide.
    /// </summary>
    public static readonly DependencyProperty CaptionModeProperty = DependencyProperty.RegisterAttached(
        "CaptionMode", typeof(string), typeof(OverlayPreviewMotion), new PropertyMetadata("fade"));

    /// <summary>
    /// Any change runs OnCaptionTick, including a change back to 0, unlike PulseTick and HopTick,
    /// which ignore 0.
    /// </summary>
    public static readonly DependencyProperty CaptionTickProperty = DependencyProperty.RegisterAttached(
        "CaptionTick", typeof(int), typeof(OverlayPreviewMotion), new PropertyMetadata(0, OnCaptionTick));

    /// <summary>
    /// Pulses only when the assigned rank object still has PulsePending set.
    /// </summary>
    public static readonly DependencyProperty RankPulseProperty = DependencyProperty.RegisterAttached(
        "RankPulse", typeof(OverlayPreviewRank), typeof(OverlayPreviewMotion), new PropertyMetadata(null, OnRankPulse));

    public static readonly DependencyProperty PulseTickProperty = DependencyProperty.RegisterAttached(
        "PulseTick", typeof(int), typeof(OverlayPreviewMotion), new PropertyMetadata(0, OnPulseTick));

    public static readonly DependencyProperty HopTickProperty = DependencyProperty.RegisterAttached(
        "HopTick", typeof(int), typeof(OverlayPreviewMotion), new PropertyMetadata(0, OnHopTick));

    /// <summary>
    /// With the default empty role, OnLatestPlay returns before touching the element.
    /// </summary>
    public static readonly DependencyProperty LatestRoleProperty = DependencyProperty.RegisterAttached(
        "LatestRole", typeof(string), typeof(OverlayPreviewMotion), new PropertyMetadata(""));

    public static readonly DependencyProperty LatestPlayProperty = DependencyProperty.RegisterAttached(
        "LatestPlay", typeof(OverlayLatestPlay), typeof(OverlayPreviewMotion), new PropertyMetadata(null, OnLatestPlay));

    /// <summary>
    /// Mirrors the system client-area animation setting; false selects the reduced paths
    /// throughout.
    /// </summary>
    public static bool Allowed => SystemParameters.ClientAreaAnimation;

    public static OverlayPreviewSprite? GetSprite(DependencyObject element) => (OverlayPreviewSprite?)element.GetValue(SpriteProperty);

    public static void SetSprite(DependencyObject element, OverlayPreviewSprite? value) => element.SetValue(SpriteProperty, value);

    public static OverlayPreviewHeart? GetHeart(DependencyObject element) => (OverlayPreviewHeart?)element.GetValue(HeartProperty);

    public static void SetHeart(DependencyObject element, OverlayPreviewHeart? value) => element.SetValue(HeartProperty, value);

    public static string GetCaptionMode(DependencyObject element) => (string)element.GetValue(CaptionModeProperty);

    public static void SetCaptionMode(DependencyObject element, string value) => element.SetValue(CaptionModeProperty, value);

    public static int GetCaptionTick(DependencyObject element) => (int)element.GetValue(CaptionTickProperty);

    public static void SetCaptionTick(DependencyObject element, int value) => element.SetValue(CaptionTickProperty, value);

    public static OverlayPreviewRank? GetRankPulse(DependencyObject element) => (OverlayPreviewRank?)element.GetValue(RankPulseProperty);

    public static void SetRankPulse(DependencyObject element, OverlayPreviewRank? value) => element.SetValue(RankPulseProperty, value);

    public static int GetPulseTick(DependencyObject element) => (int)element.GetValue(PulseTickProperty);

    public static void SetPulseTick(DependencyObject element, int value) => element.SetValue(PulseTickProperty, value);

    private static void OnRankPulse(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        if ((target as FrameworkElement) is not { } element || e.NewValue is not OverlayPreviewRank rank || !rank.PulsePending) return;
        // The flag is cleared before pulsing, so assigning the same rank object again later does
        // not replay the pulse.
        rank.PulsePending = false;
        Pulse(element);
    }

    private static void OnPulseTick(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        // A counter reset to 0 is ignored, so callers can reset without triggering a pulse.
        if ((target as FrameworkElement) is { } element && e.NewValue is int tick && tick != 0) Pulse(element);
    }

    /// <summary>
    /// Opacity jumps to 0.45 and rises linearly to 1; because the timeline stops at its end,
    /// opacity then returns to the element's own value.
    /// </summary>
    internal static void PreviewFade(FrameworkElement element, int milliseconds = 240) =>
        element.BeginAnimation(UIElement.OpacityProperty, Stopping(TimeSpan.FromMilliseconds(milliseconds), [(0, 0.45), (1, 1)]));

    private static void Pulse(FrameworkElement element)
    {
        if (!Allowed)
        {
            PreviewFade(element);
            return;
        }
        // This replaces any RenderTransform already on the element with a bare scale about the
        // centre.
        var scale = new ScaleTransform(1, 1);
        element.RenderTransformOrigin = new Point(.5, .5);
        element.RenderTransform = scale;
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        // The element grows to 1.38 at 40% (208 ms) and returns to 1 at 520 ms. One timeline
        // drives both axes, so the scaling stays uniform.
        var timing = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(520) };
        timing.KeyFrames.Add(new EasingDoubleKeyFrame(1.38, KeyTime.FromPercent(.4), ease));
        timing.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromPercent(1), ease));
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, timing);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, timing);
    }

    public static int GetHopTick(DependencyObject element) => (int)element.GetValue(HopTickProperty);

    public static void SetHopTick(DependencyObject element, int value) => element.SetValue(HopTickProperty, value);

    private static void OnHopTick(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        // With animations off the hop is skipped entirely, with no fade fallback.
        if ((target as FrameworkElement) is not { } element || e.NewValue is not int tick || tick == 0 || !Allowed) return;
        // The Tag array must hold at least three frames, since indices 0 to 2 are read.
        if (element is Image image && element.Tag is ImageSource[] sprites)
        {
            var flip = new ObjectAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(1050), FillBehavior = FillBehavior.Stop };
            // Frames run 0, 1, 2, 1, switching at 0, 252, 546 and 1050 ms. FillBehavior.Stop then
            // restores the image's own Source.
            foreach (var map in (ReadOnlySpan<(int FrameIndex, double Percent)>)[(0, 0), (1, .24), (2, .52), (1, 1)])
                flip.KeyFrames.Add(new DiscreteObjectKeyFrame(sprites[map.FrameIndex], KeyTime.FromPercent(map.Percent)));
            image.BeginAnimation(Image.SourceProperty, flip);
        }
        // An existing TranslateTransform is reused; any other transform is replaced.
        var move = element.RenderTransform as TranslateTransform ?? new TranslateTransform();
        element.RenderTransform = move;
        // The hop height is 12% of the element height but never less than 4 px upward. For
        // example, a height of 50 gives -6 and a height of 20 gives -4.
        var rise = -Math.Max(4, element.ActualHeight * .12);
        // The element rises to rise at 210 ms, lands at 420 ms, makes a 35% second hop at 560 ms
        // and lands again at 700 ms.
        move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromMilliseconds(700),
            KeyFrames =
            {
                new EasingDoubleKeyFrame(rise, KeyTime.FromPercent(.30), new QuadraticEase { EasingMode = EasingMode.EaseOut }),
                new EasingDoubleKeyFrame(0, KeyTime.FromPercent(.60), new QuadraticEase { EasingMode = EasingMode.EaseIn }),
                new EasingDoubleKeyFrame(rise * .35, KeyTime.FromPercent(.80), new QuadraticEase { EasingMode = EasingMode.EaseOut }),
                new EasingDoubleKeyFrame(0, KeyTime.FromPercent(1), new QuadraticEase { EasingMode = EasingMode.EaseIn })
            }
        });
    }

    public static string GetLatestRole(DependencyObject element) => (string)element.GetValue(LatestRoleProperty);

    public static void SetLatestRole(DependencyObject element, string value) => element.SetValue(LatestRoleProperty, value);

    public static OverlayLatestPlay? GetLatestPlay(DependencyObject element) => (OverlayLatestPlay?)element.GetValue(LatestPlayProperty);

    public static void SetLatestPlay(DependencyObject element, OverlayLatestPlay? value) => element.SetValue(LatestPlayProperty, value);

    private static void OnLatestPlay(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        if (target is not FrameworkElement element) return;
        var role = GetLatestRole(element);
        if (role.Length == 0) return;
        // Reuses the element's scale, rotate and translate group when present, so repeated replays
        // animate the same objects.
        var parts = LatestParts(element, role);
        var scale = parts.Scale;
        var rotate = parts.Rotate;
        var move = parts.Move;
        // Clearing every animation first makes a new replay start from base values. Because this
        // runs before the serial check, a null play or a Serial of 0 or less simply stops a
        // running replay.
        element.BeginAnimation(UIElement.OpacityProperty, null);
        if (element is Image image && role == "mole")
            image.BeginAnimation(Image.SourceProperty, null);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        rotate.BeginAnimation(RotateTransform.AngleProperty, null);
        move.BeginAnimation(TranslateTransform.XProperty, null);
        move.BeginAnimation(TranslateTransform.YProperty, null);
        // Only a positive serial starts a replay.
        if (e.NewValue is not OverlayLatestPlay replay || replay.Serial <= 0) return;
        if (!Allowed)
        {
            // In reduced mode only gift and text fade in, over 280 ms. Mound, mole and spark stay
            // static.
            if (role is "gift" or "text") PreviewFade(element, 280);
            return;
        }
        // Ribbon and lantern use a 1.1 s timeline and every other mode uses 1.64 s. The local
        // helpers below all read duration.
        var duration = replay.Mode is "ribbon" or "lantern" ? TimeSpan.FromSeconds(1.1) : TimeSpan.FromSeconds(1.64);
        // Size is clamped to at least 1 px, so an element that has not been laid out yet still
        // gets a nonzero offset scale.
        var height = Math.Max(1, element.ActualHeight);
        var width = Math.Max(1, element.ActualWidth);
        // In ribbon and lantern modes only gift and text animate; other roles end here with their
        // animations cleared.
        if (replay.Mode is "ribbon" or "lantern")
        {
            if (role == "gift")
            {
                // The gift is fully visible by 35% (385 ms). It then grows from 0.71 (ribbon) or
                // 0.88 (lantern) to 1.035 at 76% and settles at 1, while rising from 22% of its
                // height below its place.
                Start([(0, 0), (.35, 1), (1, 1)]);
                var begin = replay.Mode == "ribbon" ? .71 : .88;
                Stop(scale, ScaleTransform.ScaleXProperty, [(0, begin), (.76, 1.035), (1, 1)]);
                Stop(scale, ScaleTransform.ScaleYProperty, [(0, begin), (.76, 1.035), (1, 1)]);
                Stop(move, TranslateTransform.YProperty, [(0, height * .22), (.76, -height * .025), (1, 0)]);
            }
            else if (role == "text")
            {
                // Text starts at LatestPeek, 0.34 of 1.1 s, about 374 ms.
                FadeLoop(LatestPeek);
            }
            return;
        }
        switch (role)
        {
            case "mound":
                // The mound is visible by 4% (about 66 ms). X and Y squash out of step and both
                // settle to 1 at LatestDig, 18% or about 295 ms.
                Start([(0, 0), (.04, 1), (1, 1)]);
                Stop(scale, ScaleTransform.ScaleXProperty, [(0, .30), (.04, .70), (.08, 1.06), (.12, .94), (.16, 1.04), (LatestDig, 1), (1, 1)]);
                Stop(scale, ScaleTransform.ScaleYProperty, [(0, .20), (.04, .50), (.08, .90), (.12, 1.08), (.16, .95), (LatestDig, 1), (1, 1)]);
                break;
            case "mole":
                // Gif plays once
                if (element is Image moleImage && element.Tag is ImageSource[] moleSprites && moleSprites.Length == 3)
                {
                    var anim = new ObjectAnimationUsingKeyFrames { Duration = duration, FillBehavior = FillBehavior.Stop };
                    anim.KeyFrames.Add(new DiscreteObjectKeyFrame(moleSprites[0], KeyTime.FromPercent(0)));
                    anim.KeyFrames.Add(new DiscreteObjectKeyFrame(moleSprites[1], KeyTime.FromPercent(0.28)));
                    anim.KeyFrames.Add(new DiscreteObjectKeyFrame(moleSprites[2], KeyTime.FromPercent(0.495)));
                    moleImage.BeginAnimation(Image.SourceProperty, anim);
                }
                // The mole starts 105% of its height below and holds until 16%. It rises to 56% of
                // its height at 30%, dips back to 62% at 34%, and is fully up at 56% (about 918
                // ms).
                Stop(move, TranslateTransform.YProperty, [(0, 1.05 * height), (.16, 1.05 * height), (.30, LatestLift * height), (LatestPeek, .62 * height), (LatestLift, 0), (1, 0)]);
                // A small wobble of -3, +2 and -2 degrees is timed to the rise and settles by 82%.
                Stop(rotate, RotateTransform.AngleProperty, [(0, 0), (.16, 0), (.30, -3), (LatestPeek, 2), (LatestLift, 0), (.72, -2), (.82, 0), (1, 0)]);
                break;
            case "gift":
                // The gift stays hidden for the first 38% (about 623 ms) and appears by 42%.
                Start([(0, 0), (.38, 0), (.42, 1), (1, 1)]);
                Stop(move, TranslateTransform.YProperty, [(0, .70 * height), (.38, .70 * height), (.42, .52 * height), (LatestLift, 0), (.68, -.03 * height), (.78, 0), (1, 0)]);
                // One array drives both axes so the gift scales uniformly, overshooting to 1.07 at
                // 68%.
                var giftScale = new (double Offset, double Value)[] { (0, .5), (.38, .5), (.42, .62), (LatestLift, 1), (.68, 1.07), (.78, 1), (1, 1) };
                Stop(scale, ScaleTransform.ScaleXProperty, [.. giftScale]);
                Stop(scale, ScaleTransform.ScaleYProperty, [.. giftScale]);
                break;
            case "text":
                // In the default timing, text appears later than in ribbon mode: at 52%, about 853
                // ms.
                FadeLoop(.52);
                break;
            case "spark":
                // The spark is a brief flash, at full opacity at 60% and gone by 76%.
                Start([(0, 0), (.52, 0), (.60, 1), (.76, 0), (1, 0)]);
                break;
        }
        // These local helpers capture element and the duration chosen above. Every replay
        // animation stops at its end, so values return to their bases.
        void Start((double, double)[] frames) => element.BeginAnimation(UIElement.OpacityProperty, Stopping(duration, frames));

        void Stop(Animatable owner, DependencyProperty property, (double, double)[] frames) => owner.BeginAnimation(property, Stopping(duration, frames));

        void FadeLoop(double start)
        {
            // The fade completes 0.12 after start, capped at 1; for example, start .52 finishes at
            // .64, about 1.05 s of 1.64 s. Meanwhile the text slides in from 6% of its width to
            // the left.
            var fadeEnd = Math.Min(1, start + .12);
            Start([(0, 0), (start, 0), (fadeEnd, 1), (1, 1)]);
            Stop(move!, TranslateTransform.XProperty, [(0, -.06 * width), (start, -.06 * width), (fadeEnd, 0), (1, 0)]);
        }
    }

    /// <summary>
    /// Returns the existing group only when it holds exactly a scale, a rotate and a translate in
    /// that order; otherwise it builds a new group.
    /// </summary>
    private static (ScaleTransform Scale, RotateTransform Rotate, TranslateTransform Move) LatestParts(FrameworkElement element, string role)
    {
        if (element.RenderTransform is TransformGroup { Children.Count: 3 } existing &&
            existing.Children[0] is ScaleTransform scale &&
            existing.Children[1] is RotateTransform rotate &&
            existing.Children[2] is TranslateTransform move) return (scale, rotate, move);
        scale = new ScaleTransform(1, 1);
        rotate = new RotateTransform(0);
        move = new TranslateTransform();
        var group = new TransformGroup();
        group.Children.Add(scale);
        group.Children.Add(rotate);
        group.Children.Add(move);
        // The origin is set only when a new group is built, so changing the role on an element
        // that already has a group keeps the old origin. Mole and mound scale and rotate about the
        // bottom centre, and text about its left edge.
        element.RenderTransformOrigin = role switch
        {
            "mole" or "mound" => new Point(.5, 1),
            "gift" => new Point(.5, .85),
            "text" => new Point(0, .5),
            _ => new Point(.5, .5)
        };
        element.RenderTransform = group;
        return (scale, rotate, move);
    }

    /// <summary>
    /// With Stop, the animated property drops back to its base value when the timeline ends.
    /// </summary>
    private static DoubleAnimationUsingKeyFrames Stopping(TimeSpan duration, (double Offset, double Value)[] frames)
    {
        var animation = Keys(duration, frames);
        animation.FillBehavior = FillBehavior.Stop;
        return animation;
    }

    private static void OnSprite(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        // Every new sprite value rebuilds the group with the sprite's base rotation, even when no
        // entry animation follows. Scale is applied first, then rotation, then offset.
        if ((target as FrameworkElement) is not { } element || e.NewValue is not OverlayPreviewSprite sprite) return;
        var rotation = new RotateTransform(sprite.Rotation);
        var offset = new TranslateTransform();
        var stretch = new ScaleTransform(1, 1);
        var group = new TransformGroup();
        group.Children.Add(stretch);
        group.Children.Add(rotation);
        group.Children.Add(offset);
        element.RenderTransformOrigin = new Point(.5, .5);
        element.RenderTransform = group;
        if (!sprite.IsNew) return;
        // Clearing IsNew keeps a reused sprite object from entering again.
        sprite.IsNew = false;
        if (!Allowed)
        {
            // The reduced path is a straight move through the gate (and the lip, for overflow) to
            // rest, with no spin or squash. It lasts 460 ms, or 620 ms for overflow.
            var duration = TimeSpan.FromMilliseconds(sprite.IsOverflow ? 620 : 460);
            if (sprite.IsOverflow)
            {
                offset.BeginAnimation(TranslateTransform.XProperty, Keys(duration,
                    (0, sprite.EntryX), (.39, sprite.GateX), (.58, sprite.LipX), (1, 0)));
                offset.BeginAnimation(TranslateTransform.YProperty, Keys(duration,
                    (0, sprite.EntryY), (.39, sprite.GateY), (.58, sprite.LipY), (1, 0)));
            }
            else
            {
                offset.BeginAnimation(TranslateTransform.XProperty, Keys(duration,
                    (0, sprite.EntryX), (.43, sprite.GateX), (1, 0)));
                offset.BeginAnimation(TranslateTransform.YProperty, Keys(duration,
                    (0, sprite.EntryY), (.43, sprite.GateY), (1, 0)));
            }
            // The sprite is fully visible by 15% of the reduced duration.
            element.BeginAnimation(UIElement.OpacityProperty, Keys(duration,
                (0, 0), (.15, 1), (1, 1)));
            return;
        }
        if (sprite.IsOverflow)
        {
            // The overflow entry lasts 1420 ms: gate at 34% (about 483 ms), lip at 51% (about 724
            // ms), rest at 78% (about 1108 ms), then a 7 px bounce at 88%.
            var duration = TimeSpan.FromMilliseconds(1420);
            var x = Keys(duration, (0, sprite.EntryX), (LatestPeek, sprite.GateX), (.51, sprite.LipX), (.78, 0), (1, 0));
            var y = Keys(duration, (0, sprite.EntryY), (LatestPeek, sprite.GateY), (.51, sprite.LipY), (.78, 0), (.88, -7), (1, 0));
            offset.BeginAnimation(TranslateTransform.XProperty, x);
            offset.BeginAnimation(TranslateTransform.YProperty, y);
            // The rotation swings from 45 degrees before the base angle to 120 past it, then
            // settles back through +26 on the landing bounce.
            rotation.BeginAnimation(RotateTransform.AngleProperty, Keys(duration,
                (0, sprite.Rotation - 45), (.51, sprite.Rotation + 60), (.78, sprite.Rotation + 120), (.88, sprite.Rotation + 26), (1, sprite.Rotation)));
            // The sprite squashes to 0.84 at the gate and 0.81 at landing, then overshoots to 1.03
            // during the bounce.
            stretch.BeginAnimation(ScaleTransform.ScaleYProperty, Keys(duration,
                (0, 1), (.33, 1), (LatestPeek, .84), (.50, 1), (.77, 1), (.78, .81), (.88, 1.03), (1, 1)));
            element.BeginAnimation(UIElement.OpacityProperty, Keys(duration,
                (0, 0), (.08, 1), (1, 1)));
            return;
        }
        // The landing bounce is 13% of how far the gate sits above rest, capped at 13.44 px. For
        // example, GateY -80 gives -10.4, GateY -200 hits the cap at -13.44, and a positive GateY
        // gives 0.
        var canvasLift = -Math.Min(14 * .96, Math.Max(0, -sprite.GateY) * .13);
        // The catch lasts 950 ms: gate at 30% (285 ms), landing at 64% (608 ms) with a 0.84
        // squash, bounce at 78%, and settled by 92%.
        var catchDuration = TimeSpan.FromMilliseconds(950);
        stretch.BeginAnimation(ScaleTransform.ScaleYProperty, Keys(catchDuration,
            (0, 1), (.60, 1), (.64, .84), (.78, 1.04), (.91, .94), (1, 1)));
        offset.BeginAnimation(TranslateTransform.XProperty, Keys(catchDuration,
            (0, sprite.EntryX), (.30, sprite.GateX), (.64, 0), (1, 0)));
        offset.BeginAnimation(TranslateTransform.YProperty, Keys(catchDuration,
            (0, sprite.EntryY), (.30, sprite.GateY), (.64, 0), (.78, canvasLift), (.92, 0), (1, 0)));
        rotation.BeginAnimation(RotateTransform.AngleProperty, Keys(catchDuration,
            (0, sprite.Rotation - 42), (.30, sprite.Rotation - 20), (.64, sprite.Rotation), (.78, sprite.Rotation + 5), (1, sprite.Rotation)));
        element.BeginAnimation(UIElement.OpacityProperty, Keys(catchDuration,
            (0, 0), (.08, 1), (1, 1)));
    }

    /// <summary>
    /// Builds linear key frames whose offsets are fractions of duration. The default HoldEnd fill
    /// keeps the final value applied after the timeline ends; callers end on base values.
    /// </summary>
    private static DoubleAnimationUsingKeyFrames Keys(TimeSpan duration, params (double Offset, double Value)[] frames)
    {
        var animation = new DoubleAnimationUsingKeyFrames { Duration = duration };
        foreach (var (offset, value) in frames)
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(value, KeyTime.FromPercent(offset)));
        return animation;
    }

    private static void OnHeart(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        // Each heart gets a fresh TranslateTransform, replacing any earlier transform on the
        // element.
        if ((target as FrameworkElement) is not { } element || e.NewValue is not OverlayPreviewHeart heart) return;
        var move = new TranslateTransform();
        element.RenderTransform = move;
        var reduced = !Allowed;
        // Reduced mode shortens the flight from 2400 to 620 ms and scales the drift by 0.35 and
        // the rise by 0.33. For example, a Rise of 90 becomes -29.7 instead of -90.
        var duration = TimeSpan.FromMilliseconds(reduced ? 620 : 2400);
        var opacity = new DoubleAnimation(1, 0, duration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
        // Finish runs when the fade-out completes, in both modes.
        opacity.Completed += (_, _) => heart.Finish();
        move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, reduced ? heart.Drift * .35 : heart.Drift, duration));
        move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -heart.Rise * (reduced ? .33 : 1), duration)
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        });
        element.BeginAnimation(UIElement.OpacityProperty, opacity);
    }

    private static void OnCaptionTick(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        if (target is not FrameworkElement element) return;
        var mode = GetCaptionMode(element);
        // Any mode other than "off" animates, including unknown values.
        if (mode == "off") return;
        if (!Allowed)
        {
            PreviewFade(element);
            return;
        }
        var duration = TimeSpan.FromMilliseconds(380);
        // Opacity goes from 0 to 1 in 380 ms and stays held at 1 afterwards.
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, duration));
        if (mode == "slide")
        {
            // The slide mode replaces the element's transform with a new offset that eases in from
            // 26 px to the right.
            var offset = new TranslateTransform();
            element.RenderTransform = offset;
            offset.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(26, 0, duration)
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });
        }
    }
}
