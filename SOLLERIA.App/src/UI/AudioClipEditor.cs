/*
 * A WPF control that reads an audio file's waveform in the background, lets the user drag start,
 * end and playhead positions, and plays only the chosen section through NAudio at an adjustable
 * volume. StartMs, EndMs and Volume are two-way dependency properties, and their change callbacks
 * redraw the control and keep the playhead in range. Reload runs when Catalog or File changes,
 * when the control loads and when its visibility changes; it clears state, reads the file on a
 * worker thread and applies the result only if no newer read has replaced it. During playback a 25
 * ms timer turns the device position into Head until the device stops, and then Finish rewinds to
 * Start.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SOLLERIA.App.Services;
using NAudio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SOLLERIA.App.UI;

public sealed class AudioClipEditor : UserControl
{
    private readonly SoundWaveEditor _track;
    private readonly TextBlock _range = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _hint = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly Button _play;
    private readonly Button _reset;
    /// <summary>
    /// Polls playback every 25 ms to move the playhead and to detect when playback has stopped.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(25) };
    private WaveStream? _reader;
    private WaveOutEvent? _player;
    private VolumeSampleProvider? _output;
    /// <summary>
    /// Head in milliseconds when playback began; PlaybackHead adds the device's elapsed position to
    /// it.
    /// </summary>
    private int _playOrigin;
    private readonly Slider _volume = new() { Minimum = 0, Maximum = 1, TickFrequency = .01, IsSnapToTickEnabled = true };
    private readonly TextBlock _volumeLabel = new();
    private readonly TextBlock _volumeValue = new();
    /// <summary>
    /// Marks the current waveform read; results from any other read are dropped by reference
    /// comparison.
    /// </summary>
    private CancellationTokenSource? _read;
    private SoundWaveform? _wave;
    private string? _file;
    /// <summary>
    /// Localization key shown instead of the time label while loading, missing or failed.
    /// </summary>
    private string? _message;
    private bool _playing;

    public static readonly DependencyProperty CatalogProperty = Register<MediaCatalog?>(nameof(Catalog), null, editor => editor.Reload());
    public static readonly DependencyProperty FileProperty = Register(nameof(File), "", editor => editor.Reload());
    /// <summary>
    /// An EndMs of 0 means the selection runs to the end of the clip; see End below.
    /// </summary>
    public static readonly DependencyProperty StartMsProperty = Register(nameof(StartMs), 0,
        editor => editor.UpdateRange(), true);
    public static readonly DependencyProperty EndMsProperty = Register(nameof(EndMs), 0,
        editor => editor.UpdateRange(), true);
    public static readonly DependencyProperty VolumeProperty = Register(nameof(Volume), .8,
        editor => editor.ApplyVolume(), true);

    /// <summary>
    /// The change callback ignores old and new values and just calls the given action on the editor
    /// that changed.
    /// </summary>
    private static DependencyProperty Register<T>(string name, T value, Action<AudioClipEditor> change, bool twoWay = false) =>
        DependencyProperty.Register(name, typeof(T), typeof(AudioClipEditor), new FrameworkPropertyMetadata(value,
            twoWay ? FrameworkPropertyMetadataOptions.BindsTwoWayByDefault : FrameworkPropertyMetadataOptions.None,
            (target, _) => change((AudioClipEditor)target)));

    public MediaCatalog? Catalog
    {
        get => (MediaCatalog?)GetValue(CatalogProperty);
        set => SetValue(CatalogProperty, value);
    }
    public string File
    {
        get => (string)GetValue(FileProperty);
        set => SetValue(FileProperty, value);
    }
    public int StartMs
    {
        get => (int)GetValue(StartMsProperty);
        set => SetValue(StartMsProperty, value);
    }
    public int EndMs
    {
        get => (int)GetValue(EndMsProperty);
        set => SetValue(EndMsProperty, value);
    }
    public double Volume
    {
        get => (double)GetValue(VolumeProperty);
        set => SetValue(VolumeProperty, value);
    }

    internal int Duration => _wave?.DurationMs ?? 0;
    internal float[] Peaks => _wave?.Peaks ?? [];
    /// <summary>
    /// EndMs of 0 or less gives the full duration; otherwise it is clamped to 1..Duration, so with
    /// Duration 5000 an EndMs of 9000 gives 5000.
    /// </summary>
    internal int End => EndMs <= 0 ? Duration : Math.Clamp(EndMs, 1, Math.Max(1, Duration));
    /// <summary>
    /// Keeps Start at least 1 ms before End: with End 5000, a StartMs of 6000 gives 4999, and with
    /// no audio both are 0.
    /// </summary>
    internal int Start => Math.Clamp(StartMs, 0, Math.Max(0, End - 1));
    internal int Head { get; private set; }

    public AudioClipEditor()
    {
        _track = new(this)
        {
            Height = 66, Margin = new Thickness(0, 7, 0, 7)
        };
        _range.SetResourceReference(ForegroundProperty, "Brush.Text");
        _hint.SetResourceReference(ForegroundProperty, "Brush.SubText");
        _play = ButtonFor(() =>
        {
            _track.Focus();
            TogglePlay();
        });
        _reset = ButtonFor(() =>
        {
            // MoveRange stores an end equal to Duration as EndMs 0, so Reset selects the whole
            // clip and puts the head at 0.
            MoveRange(0, Duration);
            SeekHead(0);
        });
        _volumeLabel.SetResourceReference(ForegroundProperty, "Brush.Text");
        _volumeValue.SetResourceReference(ForegroundProperty, "Brush.Text");
        _volume.SetResourceReference(StyleProperty, "AudioSlider");
        _volume.LargeChange = .1;
        _volume.SmallChange = .01;
        _volume.SetBinding(RangeBase.ValueProperty, new System.Windows.Data.Binding(nameof(Volume)) { Source = this });
        DockPanel volumeRow = new() { Margin = new Thickness(0, 7, 0, 0) };
        DockPanel.SetDock(_volumeValue, Dock.Right);
        volumeRow.Children.Add(_volumeValue);
        volumeRow.Children.Add(_volumeLabel);
        StackPanel stack = new();
        stack.Children.Add(_hint);
        stack.Children.Add(_track);
        stack.Children.Add(_range);
        stack.Children.Add(new WrapPanel { Margin = new Thickness(0, 6, 0, 0), Children = { _play, _reset } });
        stack.Children.Add(volumeRow);
        stack.Children.Add(_volume);
        Content = stack;

        // Loading subscribes and reloads, and unloading unsubscribes and clears, so pending reads
        // and playback stop when the control leaves the tree.
        Loaded += (_, _) =>
        {
            Localization.Instance.LanguageChanged += LanguageChanged;
            Reload();
        };
        Unloaded += (_, _) =>
        {
            Localization.Instance.LanguageChanged -= LanguageChanged;
            Clear();
        };
        IsVisibleChanged += (_, _) => Reload();
        _clock.Tick += (_, _) =>
        {
            // Any state other than Playing, or no player at all, means playback ended or stopped,
            // so the head returns to Start.
            if (_player?.PlaybackState != PlaybackState.Playing)
            {
                Finish();
                return;
            }
            Head = PlaybackHead();
            Draw();
        };
        PreviewKeyDown += (_, e) =>
        {
            // Only plain Space acts, and only once audio is loaded; repeats from a held key are
            // still marked handled, so they toggle nothing and go no further.
            if (e.Key != Key.Space || Keyboard.Modifiers != ModifierKeys.None || Duration <= 0)
            {
                return;
            }

            if (!e.IsRepeat)
            {
                TogglePlay();
            }

            e.Handled = true;
        };
        Draw();
    }

    /// <summary>
    /// Walks up the visual tree from the focused element and toggles the first enclosing editor
    /// that has audio, is visible and sits in the given window; it returns false if there is none.
    /// </summary>
    internal static bool TryHandleFocusedSpace(Window owner)
    {
        DependencyObject? element = Keyboard.FocusedElement as DependencyObject;
        // The walk ends when the element is null or is not a Visual.
        while (element is Visual visual)
        {
            if (element is AudioClipEditor editor && editor.Duration > 0 && editor.IsVisible && Window.GetWindow(editor) == owner)
            {
                editor.TogglePlay();
                return true;
            }

            element = VisualTreeHelper.GetParent(visual);
        }
        return false;
    }

    private static Button ButtonFor(Action clicked)
    {
        Button button = new() { Margin = new Thickness(0, 0, 8, 4) };
        button.SetResourceReference(StyleProperty, "SecondaryButton");
        button.Click += (_, _) => clicked();
        return button;
    }
    private void LanguageChanged(object? sender, EventArgs e)
    {
        Draw();
    }

    /// <summary>
    /// Cancels the pending read and drops its marker, so a read still in flight finds _read changed
    /// and discards its result.
    /// </summary>
    private void Clear()
    {
        _read?.Cancel();
        _read = null;
        _wave = null;
        _file = null;
        _message = null;
        ClosePlayback();
        Head = 0;
    }

    [SuppressMessage("Reliability", "CA1031:DoNotCatchGeneralExceptionTypes",
        Justification = "Waveform analysis and playback report localized errors in this optional preview.")]
    private async void Reload()
    {
        Clear();
        Draw();
        // Without a loaded, visible control, a catalog and a non-empty file, the control stays
        // cleared with an empty time label.
        if (!IsLoaded || !IsVisible || Catalog is not { } catalog || File is not { Length: > 0 })
        {
            return;
        }

        using CancellationTokenSource pending = new();
        _read = pending;
        _message = "snd_wave_loading";
        Draw();
        // Captured here so the worker thread uses the file value current when this read began.
        string reference = File;
        try
        {
            var result = await Task.Run(() =>
            {
                // A preview that is not Ready yields nulls, which later show the missing-file
                // message.
                MediaPreviewFile file = catalog.InspectPreview(reference);
                if (file.State != MediaPreviewState.Ready)
                {
                    return ((string?)null, (SoundWaveform?)null);
                }
                return (file.Path, SoundWaveform.Read(file.Path!, pending.Token));
            }, pending.Token).ConfigureAwait(false);

            // ConfigureAwait(false) may resume on a pool thread, so the dispatcher is checked
            // before work is marshalled back to it.
            if (Dispatcher.HasShutdownStarted)
            {
                return;
            }

            await Dispatcher.InvokeAsync(() =>
            {
                // A later Reload or Clear has replaced _read, so this result is stale.
                if (!ReferenceEquals(_read, pending))
                {
                    return;
                }

                _file = result.Item1;
                _wave = result.Item2;
                _message = _wave == null ? "snd_missing" : null;
                // A fresh clip starts its playhead at the selection start.
                Head = Start;
                Draw();
            });
        }
        catch (OperationCanceledException) when (pending.IsCancellationRequested || Dispatcher.HasShutdownStarted)
        {
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or ArgumentException
            or UnauthorizedAccessException or FormatException or NotSupportedException or COMException or MmException)
        {
            // The error is shown only if this read is still the current one.
            if (!Dispatcher.HasShutdownStarted)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (ReferenceEquals(_read, pending))
                    {
                        _message = "snd_wave_error";
                        Draw();
                    }
                });
            }
        }
        finally
        {
            // Clears _read only if it still belongs to this read, so a newer Reload keeps its own
            // source.
            if (!Dispatcher.HasShutdownStarted)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (ReferenceEquals(_read, pending))
                    {
                        _read = null;
                    }
                });
            }
        }
    }

    /// <summary>
    /// Stops playback at the current position and returns whether it was playing, so EndDrag can
    /// resume from the dragged head.
    /// </summary>
    internal bool BeginDrag()
    {
        if (!_playing)
        {
            return false;
        }

        Head = PlaybackHead();
        ClosePlayback();
        return true;
    }

    internal void EndDrag(bool wasPlaying)
    {
        if (wasPlaying && IsVisible && Duration > 0)
        {
            PlayFromHead();
        }
    }

    /// <summary>
    /// Thumb 0 moves the start, 1 moves the end and any other value seeks the head; the two ends
    /// stay at least 100 ms apart, or Duration apart on shorter clips. With Duration and End at
    /// 5000, dragging the start to 4980 gives 4900.
    /// </summary>
    internal void MoveThumb(int thumb, int milliseconds)
    {
        int minimum = Math.Min(100, Duration);
        switch (thumb)
        {
            case 0: MoveRange(Math.Clamp(milliseconds, 0, Math.Max(0, End - minimum)), End); break;
            case 1: MoveRange(Start, Math.Clamp(milliseconds, Math.Min(Start + minimum, Duration), Duration)); break;
            default: SeekHead(milliseconds); break;
        }
    }

    /// <summary>
    /// SetCurrentValue keeps existing bindings, and each set fires UpdateRange through the property
    /// callbacks.
    /// </summary>
    private void MoveRange(int start, int end)
    {
        SetCurrentValue(StartMsProperty, start);
        SetCurrentValue(EndMsProperty, end == Duration ? 0 : end);
    }
    /// <summary>
    /// Keeps the head inside Start..End-1 after the selection changes.
    /// </summary>
    private void UpdateRange()
    {
        if (Duration > 0 && (Head < Start || Head >= End))
        {
            SeekHead(Start);
        }
        Draw();
    }

    private void SeekHead(int milliseconds)
    {
        // With Start 1000 and End 3000, seeking to 5000 gives 2999; a running playback restarts
        // from the new head.
        Head = Math.Clamp(milliseconds, Start, Math.Max(Start, End - 1));
        if (_playing)
        {
            PlayFromHead();
        }
        Draw();
    }

    private void TogglePlay()
    {
        if (_playing)
        {
            Head = PlaybackHead();
            ClosePlayback();
            Draw();
            return;
        }
        // _file is set only after a successful waveform read.
        if (Duration > 0 && _file != null)
        {
            PlayFromHead();
        }
    }

    [SuppressMessage("Reliability", "CA1031:DoNotCatchGeneralExceptionTypes",
        Justification = "Playback should end calmly when the device or file becomes unavailable.")]
    private void PlayFromHead()
    {
        // Any previous player and reader are released before new ones are opened.
        ClosePlayback();
        if (_file is null)
        {
            return;
        }

        try
        {
            _message = null;
            WaveStream reader = SoundWaveform.Open(_file);
            _reader = reader;
            reader.CurrentTime = TimeSpan.FromMilliseconds(Head);
            ISampleProvider source = reader.ToSampleProvider();
            int channels = source.WaveFormat.Channels;
            // Sample count for End-Head milliseconds across all channels, computed in long so the
            // product cannot overflow before clamping; at 44100 Hz stereo, 1500 ms gives 132300.
            long samples = (long)(End - Head) * source.WaveFormat.SampleRate * channels / 1000;
            OffsetSampleProvider section = new(source)
            {
                TakeSamples = (int)Math.Clamp(samples, channels, int.MaxValue)
            };
            // Trims to whole frames so every channel gets the same count: 7 ms at 44100 Hz stereo
            // gives 617, which becomes 616.
            section.TakeSamples -= section.TakeSamples % channels;
            _output = new(section);
            ApplyVolume();
            WaveOutEvent player = new()
            {
                BufferMilliseconds = 25,
                NumberOfBuffers = 3
            };
            _player = player;
            player.Init(_output);
            _playOrigin = Head;
            player.Play();
            _playing = true;
            _clock.Start();
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or ArgumentException
            or NotSupportedException or MmException or COMException)
        {
            // Releases whatever was opened before the failure and shows the error text instead of
            // the time label.
            ClosePlayback();
            _message = "snd_wave_error";
        }
        Draw();
    }

    /// <summary>
    /// GetPosition counts bytes played, so dividing by the output's bytes per second gives
    /// milliseconds. For 44100 Hz stereo float, 352800 bytes per second, 176400 bytes gives 500 ms,
    /// and an origin of 1000 gives 1500, clamped to Start..End.
    /// </summary>
    private int PlaybackHead()
    {
        if (_player is not { } player || _output is not { } output)
        {
            return Head;
        }
        return (int)Math.Clamp(_playOrigin + player.GetPosition() * 1000.0 /
            output.WaveFormat.AverageBytesPerSecond, Start, End);
    }

    /// <summary>
    /// The flag and timer are cleared first, then the player is disposed before the reader it pulls
    /// from.
    /// </summary>
    private void ClosePlayback()
    {
        _playing = false;
        _clock.Stop();
        _player?.Dispose();
        _player = null;
        _reader?.Dispose();
        _reader = null;
        _output = null;
    }

    private void Finish()
    {
        ClosePlayback();
        SeekHead(Start);
    }

    private void ApplyVolume()
    {
        if (_output != null)
        {
            // Volume is clamped to 0..1 for the sample provider, and the label shows a whole
            // percentage in the current culture, so 0.8 shows as 80 percent.
            _output.Volume = (float)Math.Clamp(Volume, 0, 1);
        }
        if (_volumeValue != null)
        {
            _volumeValue.Text = Volume.ToString("P0");
        }
    }

    /// <summary>
    /// Refreshes every text in the current language; a pending message key replaces the time label,
    /// and both buttons are disabled until audio is loaded.
    /// </summary>
    private void Draw()
    {
        if (_track == null)
        {
            return;
        }
        _track.InvalidateVisual();
        _hint.Text = Localization.T("clip_keys");
        _range.Text = _message is { } message ? Localization.T(message)
            : Duration > 0
                ? Localization.F("clip_time", SoundPad.TimeLabel(Head), SoundPad.TimeLabel(Start), SoundPad.TimeLabel(End))
                : "";
        _play.Content = Localization.T(_playing ? "clip_pause" : "snd_play");
        _reset.Content = Localization.T("snd_full_clip");
        _play.IsEnabled = _reset.IsEnabled = Duration > 0;
        _volumeLabel.Text = Localization.T("field_Volume");
        ApplyVolume();
    }
}
