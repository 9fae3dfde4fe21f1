/*
 * Draws a clip's waveform and lets the user trim it by mouse and keyboard, mapping milliseconds to
 * x positions across a padded track. Duration, start, end, head and peaks all live in the
 * AudioClipEditor passed in. This control reads them to draw and calls MoveThumb, BeginDrag and
 * EndDrag to change them. A press picks the thumb, captures the mouse and seeks, moves and the
 * release seek again, and losing capture ends the drag with the flag BeginDrag returned. Home, End
 * and Escape choose the thumb, and the arrow keys step it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

using System.Windows.Automation;

namespace SOLLERIA.App.UI;

/// <summary>
/// A clip's own shape, drawn for trimming it: amplitude bars across the whole
/// length with the kept part lit, start/end/head handles the mouse drags, and
/// clicking away from the start and end handles moves the head there — it
/// reads as a slider, which is what it is.
/// </summary>
internal sealed class SoundWaveEditor : FrameworkElement
{
    private readonly AudioClipEditor _editor;
    /// <summary>
    /// Margin on each side, so the 8-pixel handles at 0 and Duration stay inside the control.
    /// </summary>
    private const double Pad = 12;
    private int _thumb;             // 0 start, 1 end, 2 head
    /// <summary>
    /// The value BeginDrag returned, handed to EndDrag when capture is lost and then cleared.
    /// </summary>
    private bool _resumeAfterDrag;

    public SoundWaveEditor(AudioClipEditor editor)
    {
        _editor = editor;
        // The head is the default thumb, so arrow keys move it until Home or End picks a handle.
        _thumb = 2;
    }

    /// <summary>
    /// At least 1, so the divisions in Seek and the bar layout never divide by zero; a 224-pixel
    /// control gives 200.
    /// </summary>
    private double Track => Math.Max(1, ActualWidth - Pad * 2);
    /// <summary>
    /// With Track 200 and Duration 4000, 1000 ms lands at 12 + 50 = 62; Duration is floored at 1
    /// for the division.
    /// </summary>
    private double X(int ms) => Pad + Track * ms / Math.Max(1, _editor.Duration);

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        // Needed for keyboard trimming and for the focus border drawn in OnRender.
        Focusable = true;
        Cursor = Cursors.SizeWE;
        AutomationProperties.SetName(this, Localization.T("snd_trim"));
    }

    protected override void OnRender(DrawingContext dc)
    {
        Brush Color(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;
        base.OnRender(dc);
        double height = ActualHeight;
        // Too small for handles and bars, so nothing is drawn at all.
        if (height < 8 || ActualWidth < 30) return;
        Brush primary = Color("Brush.Primary", Brushes.DodgerBlue);
        Brush soft = Color("Brush.NavOverlaysSoft", Brushes.AliceBlue);
        Brush muted = Color("Brush.Muted", Brushes.SlateGray);
        Brush head = Color("Brush.NavActions", Brushes.DarkOrange);
        dc.DrawRoundedRectangle(Color("Brush.Subtle", Brushes.GhostWhite), IsKeyboardFocused ? new Pen(primary, 1) : null,
            new Rect(0, 0, ActualWidth, height), 8, 8);
        // With no duration only the background shows; handles and bars would otherwise pile up at
        // the left margin.
        if (_editor.Duration <= 0) return;

        double ax = X(_editor.Start), bx = X(_editor.End);
        dc.DrawRectangle(soft, null, new Rect(ax, 4, Math.Max(0, bx - ax), height - 8));

        float[] peaks = _editor.Peaks;
        // One bar per 3 pixels, but never more bars than peaks: Track 200 with 1000 peaks gives 66
        // bars.
        int bars = Math.Min(peaks.Length, (int)(Track / 3));
        for (int i = 0; i < bars; i++)
        {
            double x = Pad + (i + 0.5) * Track / bars;
            // Each bar covers peaks a up to z and shows the largest; with 1000 peaks over 66 bars,
            // bar 0 covers indices 0 to 14.
            int a = i * peaks.Length / bars, z = (i + 1) * peaks.Length / bars;
            float peak = 0;
            for (int n = a; n < z; n++) peak = Math.Max(peak, peaks[n]);
            // The square root lifts quiet peaks so they stay visible; the bar is at least 2 pixels
            // tall, and a peak of 1 spans height minus 24.
            double bar = Math.Max(2, Math.Sqrt(peak) * (height - 24));
            // A bar whose centre falls within the kept range is lit.
            dc.DrawRoundedRectangle(x >= ax && x <= bx ? primary : muted, null,
                new Rect(x - 1, (height - bar) / 2, 2, bar), 1, 1);
        }

        foreach (double x in new[] { ax, bx })
        {
            dc.DrawRoundedRectangle(primary, null, new Rect(x - 4, 15, 8, height - 19), 3, 3);
            dc.DrawLine(new Pen(Brushes.White, 1), new Point(x, height / 2), new Point(x, height / 2 + 5));
        }
        double hx = X(_editor.Head);
        dc.DrawRoundedRectangle(head, null, new Rect(hx - 5, 3, 10, 10), 3, 3);
        dc.DrawLine(new Pen(head, 1.5), new Point(hx, 13), new Point(hx, height - 3));
    }

    private void Seek(double x)
    {
        // Clamping pins drags past either edge at 0 or Duration.
        double ms = Math.Clamp((x - Pad) / Track, 0, 1) * _editor.Duration;
        _editor.MoveThumb(_thumb, (int)Math.Round(ms));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (_editor.Duration <= 0) return;
        Focus();
        InvalidateVisual();
        var p = e.GetPosition(this);
        double dStart = Math.Abs(X(_editor.Start) - p.X), dEnd = Math.Abs(X(_editor.End) - p.X);
        // A press in the top 14 pixels, where the head marker sits, or more than 8 pixels from
        // both handles moves the head. Otherwise the nearer handle moves, with start winning a
        // tie.
        _thumb = p.Y <= 14 || Math.Min(dStart, dEnd) > 8 ? 2 : dStart <= dEnd ? 0 : 1;
        _resumeAfterDrag = _editor.BeginDrag();
        // Capture keeps moves and the release arriving even outside the control.
        CaptureMouse();
        // Seeking at once lets a single click move the thumb.
        Seek(p.X);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed)
            Seek(e.GetPosition(this).X);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // A release with no capture taken by this control's press is ignored.
        if (!IsMouseCaptured) return;
        Seek(e.GetPosition(this).X);
        ReleaseMouseCapture();
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // Capture lost for any reason, not only through the release, ends the drag here.
        _editor.EndDrag(_resumeAfterDrag);
        _resumeAfterDrag = false;
    }

    protected override void OnIsKeyboardFocusedChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnIsKeyboardFocusedChanged(e);
        // Redraws so the focus border appears or goes away.
        InvalidateVisual();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (_editor.Duration <= 0) return;
        switch (e.Key)
        {
            // These keys only choose the thumb for later arrow presses; Escape goes back to the
            // head.
            case Key.Escape or Key.End or Key.Home:
                _thumb = e.Key == Key.Home ? 0 : e.Key == Key.End ? 1 : 2;
                e.Handled = true;
                return;
            case Key.Left or Key.Right:
                // 100 ms per press, 1000 ms with Shift; End at 2500 with Shift+Right asks for
                // 3500.
                int step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 1000 : 100;
                int position = _thumb == 0 ? _editor.Start : _thumb == 1 ? _editor.End : _editor.Head;
                _editor.MoveThumb(_thumb, position + (e.Key == Key.Right ? step : -step));
                e.Handled = true;
                break;
        }
    }
}
