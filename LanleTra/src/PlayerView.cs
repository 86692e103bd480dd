/*
 * Builds a WPF playback screen around a Windows Forms panel whose handle is given to an
 * AsyncVlcEngine, with a heading, a control bar and a popup for stream details. The constructor
 * lays out the controls and wires their events. Loaded creates the engine if needed, starts
 * playback and a half-second timer, and Unloaded disposes the view. Tick acts as the heartbeat: it
 * polls the engine's state, time and length, applies any pending resume seek, refreshes the
 * labels, track menus, info popup and auto-hiding chrome, and reports progress through the
 * checkpoint callback. Dispose saves a last checkpoint and the volume, then stops the engine
 * before releasing the video host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Keys = System.Windows.Forms.Keys;

namespace LanleTra
{
// In-app media player: video, progress bar, pause, rewind, track and subtitle
// selection, fullscreen. Playback runs in an AsyncVlcEngine; disposing this view
// stops the decoder.
public class PlayerView : UserControl, IDisposable
{
    /// <summary>
    /// The engine can be null when creation fails, and Dispose sets it to null, so every use checks
    /// it first; url is the address that Start plays.
    /// </summary>
    private AsyncVlcEngine engine; string url;
    private readonly TextBlock titleText;
    private readonly Store store;
    private readonly System.Windows.Forms.Panel screen;
    private readonly DispatcherTimer timer;
    private readonly Slider seek, volume;
    private readonly TextBlock time, status;
    private readonly Button pause;
    private readonly ComboBox audio, subs;
    /// <summary>
    /// seeking is set while the slider is held so Tick leaves it alone; populating mutes
    /// ChooseTrack while FillTracks sets selections; resumePending holds a seek until the stream
    /// allows it; completionReset limits the end-of-playback checkpoint to one report.
    /// </summary>
    private bool seeking, populating, full, resumePending, completionReset;
    /// <summary>
    /// ticks counts timer ticks of 500 ms and paces periodic work; opened holds the UTC ticks of
    /// the last Start; resumePosition is in milliseconds.
    /// </summary>
    private int ticks; private long opened, resumePosition;
    private readonly Action<long, long> checkpoint;
    private readonly Window owner;
    private readonly Action goBack;
    private readonly Action<bool> resize;
    private readonly System.Windows.Forms.Integration.WindowsFormsHost videoHost;
    private readonly KeyEventHandler keys;
    private readonly FrameworkElement heading, controlBar;
    private DateTime lastActivity = DateTime.UtcNow;
    private System.Drawing.Point lastPointer = System.Windows.Forms.Cursor.Position;
    /// <summary>
    /// lastState is the last engine state seen, and a change of state counts as user activity.
    /// </summary>
    private bool chromeHidden; private int lastState; private bool disposed, hasPlayed, isLive;
    /// <summary>
    /// The window style and resize mode from before fullscreen, restored when leaving it.
    /// </summary>
    private WindowStyle savedStyle; private ResizeMode savedResize;
    private readonly System.Windows.Controls.Primitives.Popup infoPopup;
    private readonly TextBlock infoText; private readonly Border infoPanel;
    private readonly Button infoButton;
    /// <summary>
    /// displayHz caches the display refresh rate, and 0 means it has not been read yet.
    /// </summary>
    private bool showInfo; private int displayHz;

    // The chrome is laid out once and reused: switching channels just re-points the
    // engine at another address.
    public PlayerView(Window owner, string title, string stream, Store settings, Action goBack,
        Action<bool> resize, Action<int> changeChannel = null, bool canChangeChannel = true,
        long resumeAt = 0, Action<long, long> checkpoint = null)
    {
        this.owner = owner; this.goBack = goBack; this.resize = resize; this.checkpoint = checkpoint;
        // A negative resume point is clamped to 0.
        resumePosition = Math.Max(0, resumeAt);
        // A channel changer marks the stream as live, which turns off resuming in Start and allows
        // the FastLive setting.
        isLive = changeChannel != null;
        Background = new SolidColorBrush(Color.FromRgb(5,13,25));
        Foreground = Brushes.White; url = stream; store = settings;

        var root = new DockPanel(); Content = root;
        var heading = new DockPanel { Margin = new Thickness(14,8,14,8) };
        this.heading = heading;
        DockPanel.SetDock(heading, Dock.Top); root.Children.Add(heading);
        var back = Ui.Button(L.T("← Listeye dön"), goBack); DockPanel.SetDock(back, Dock.Left); heading.Children.Add(back);
        infoButton = Ui.Button(L.T("ⓘ Bilgi (I)"), () => ToggleInfo());
        infoButton.Name = "StreamInfoButton";
        infoButton.FontSize = 14; infoButton.Padding = new Thickness(12, 7, 12, 7);
        infoButton.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(infoButton, Dock.Right); heading.Children.Add(infoButton);
        titleText = new TextBlock { Text = title, FontSize = 20, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(18,0,12,0), TextTrimming = TextTrimming.CharacterEllipsis };
        heading.Children.Add(titleText);
        var bar = new StackPanel { Margin = new Thickness(14,8,14,12) };
        controlBar = bar;
        DockPanel.SetDock(bar, Dock.Bottom); root.Children.Add(bar);
        PreviewMouseDown += (s, e) => Activity();

        status = new TextBlock { Text = L.T("Yayın açılıyor…"), Foreground = Ui.Cyan, Margin = new Thickness(0,0,0,6) };
        bar.Children.Add(status);
        // The slider works in thousandths of the length: 30 s into a 120 s stream gives a value of
        // 250.
        seek = new Slider { Minimum = 0, Maximum = 1000, IsMoveToPointEnabled = true };
        seek.PreviewMouseLeftButtonDown += (s, e) => seeking = true;
        // The seek is sent only on release, so dragging does not flood the engine. A value of 250
        // with a Length of 600000 ms seeks to 150000. With no length, as on live streams,
        // releasing only clears the flag.
        seek.PreviewMouseLeftButtonUp += (s, e) => { if (engine != null && engine.Length > 0) engine.Seek((long)(engine.Length * seek.Value / 1000)); seeking = false; };
        bar.Children.Add(seek);

        var buttons = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        bar.Children.Add(buttons);
        if (changeChannel != null)
        {
            var previous = Ui.Button(L.T("← Önceki kanal"), () => { Activity(); changeChannel(-1); });
            var next = Ui.Button(L.T("Sonraki kanal →"), () => { Activity(); changeChannel(1); });
            previous.IsEnabled = next.IsEnabled = canChangeChannel;
            buttons.Children.Add(previous); buttons.Children.Add(next);
        }
        pause = Ui.Button(L.T("Duraklat"), () => { if (engine != null) engine.Pause(); }); buttons.Children.Add(pause);
        // Engine times are in milliseconds, so 10000 is ten seconds. Near the start the target can
        // be negative, and it is passed on unchanged.
        buttons.Children.Add(Ui.Button(L.T("−10 sn"), () => { if (engine != null) engine.Seek(engine.Time - 10000); }));
        buttons.Children.Add(Ui.Button(L.T("+10 sn"), () => { if (engine != null) engine.Seek(engine.Time + 10000); }));
        // Start reopens the current url and resets the per-playback flags.
        buttons.Children.Add(Ui.Button(L.T("Yeniden aç"), () => Start()));
        buttons.Children.Add(Ui.Button(L.T("Tam ekran (F)"), () => Fullscreen()));
        showInfo = false;
        time = new TextBlock { Text = "00:00", Margin = new Thickness(12), VerticalAlignment = VerticalAlignment.Center };
        buttons.Children.Add(time);
        // The starting volume comes from the stored settings, and Dispose writes it back.
        volume = new Slider { Width = 95, Minimum = 0, Maximum = 100, Value = store.Value.Volume,
            Margin = new Thickness(8), ToolTip = L.T("Ses") };
        volume.ValueChanged += (s, e) => { if (engine != null) engine.Volume((int)volume.Value); };
        buttons.Children.Add(new TextBlock { Text = L.T("Ses"), VerticalAlignment = VerticalAlignment.Center });
        buttons.Children.Add(volume);

        audio = new ComboBox { Width = 180, Margin = new Thickness(5), ToolTip = L.T("Ses dili") };
        subs = new ComboBox { Width = 180, Margin = new Thickness(5), ToolTip = L.T("Altyazı") };
        AutomationProperties.SetName(audio, L.T("Ses dili"));
        AutomationProperties.SetName(subs, L.T("Altyazı"));
        buttons.Children.Add(new TextBlock { Text = L.T("Ses dili"), VerticalAlignment = VerticalAlignment.Center });
        buttons.Children.Add(audio);
        buttons.Children.Add(new TextBlock { Text = L.T("Altyazı"), VerticalAlignment = VerticalAlignment.Center });
        buttons.Children.Add(subs);
        // These handlers also fire when FillTracks changes the selection, which is why ChooseTrack
        // checks populating.
        audio.SelectionChanged += (s, e) => ChooseTrack(audio, false);
        subs.SelectionChanged += (s, e) => ChooseTrack(subs, true);

        videoHost = new System.Windows.Forms.Integration.WindowsFormsHost();
        screen = new System.Windows.Forms.Panel { BackColor = System.Drawing.Color.Black, Dock = System.Windows.Forms.DockStyle.Fill, TabStop = true };
        videoHost.Child = screen;
        root.Children.Add(videoHost);
        screen.DoubleClick += (s, e) => Fullscreen();
        // Keys typed while the hosted panel has focus reach this Windows Forms KeyDown, so the
        // same keys are handled here as well as through the owner's PreviewKeyDown.
        screen.KeyDown += (s, e) => { Activity(); Keys k = e.KeyCode;
            if (k == Keys.Space || k == Keys.Escape || k == Keys.F || k == Keys.I || k == Keys.Left || k == Keys.Right) { Handle(k); e.Handled = e.SuppressKeyPress = true; } };
        // Keys aimed at a combo box, slider or text box keep their normal meaning. The WPF key is
        // turned into a Windows Forms Keys value so Handle serves both routes, and the handler is
        // kept in a field so Dispose can unsubscribe it.
        keys = (s, e) => { Activity(); if (e.OriginalSource is ComboBox || e.OriginalSource is Slider || e.OriginalSource is TextBox) return;
            Keys k = (Keys)KeyInterop.VirtualKeyFromKey(e.Key); if (k == Keys.Space || k == Keys.Escape || k == Keys.F || k == Keys.I || k == Keys.Left || k == Keys.Right) { Handle(k); e.Handled = true; } };

        var infoPanelContent = new StackPanel();
        infoPanelContent.Children.Add(Ui.Text(L.T("YAYIN BİLGİSİ"), 13, Ui.Gold));
        infoText = new TextBlock { Foreground = Ui.Cyan, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        infoPanelContent.Children.Add(infoText);
        infoPanel = new Border { Background = new SolidColorBrush(Color.FromArgb(230,5,16,29)),
            BorderBrush = Ui.Cyan, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12), Child = infoPanelContent };
        // The popup is set against the video host and does not take mouse hits. It stays open
        // until the code closes it.
        infoPopup = new System.Windows.Controls.Primitives.Popup { PlacementTarget = videoHost,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Relative,
            HorizontalOffset = 12, VerticalOffset = 12, AllowsTransparency = true, StaysOpen = true,
            IsHitTestVisible = false, Child = infoPanel };
        // Moving, deactivating or changing the state of the window, or resizing the host, closes
        // the popup. The next UpdateInfo reopens it at the new place within half a second.
        owner.Deactivated += RepositionInfo;
        owner.LocationChanged += RepositionInfo;
        owner.StateChanged += RepositionInfo;
        videoHost.SizeChanged += ResizeInfo;

        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (s, e) => Tick();

        // Create the player as the view is composed; if that fails, Loaded tries again.
        try { engine = new AsyncVlcEngine(screen.Handle); } catch { }
        Loaded += (s, e) =>
        {
            // A Loaded event after Dispose is ignored, so a disposed view never restarts playback.
            if (disposed) return;
            // This subscription is made on load and removed in Dispose.
            owner.PreviewKeyDown += keys;
            try
            {
                if (engine == null) engine = new AsyncVlcEngine(screen.Handle);
                Start();
                timer.Start();
                // Focusing a WPF button keeps the keyboard in WPF, so the owner's PreviewKeyDown
                // sees the shortcuts.
                back.Focus();
            }
            catch (Exception) { status.Text = L.T("Oynatıcı açılamadı. VLC klasörünün uygulamanın yanında olduğundan emin olun."); }
        };
        // Leaving the visual tree disposes the view for good, so a removed PlayerView cannot be
        // shown again.
        Unloaded += (s, e) => Dispose();
    }

    // A new stream reuses the existing player and its volume setting so changing
    // channels does not restart the VLC core again every time.
    public void SwitchStream(string title, string stream)
    {
        if (disposed) return;
        url = stream; titleText.Text = title;
        seeking = false; seek.Value = 0;
        // Only the first stream resumes: a switched stream starts from zero.
        resumePosition = 0;
        resumePending = false;
        Activity();
        Start();
    }

    private void Start()
    {
        if (engine == null) return;
        try
        {
            infoText.Text = L.T("Yayın bilgisi bekleniyor…");
            hasPlayed = false;
            completionReset = false;
            // Resuming applies only to non-live streams saved more than 5 s in, so a resumeAt of
            // 3000 plays from the start. The seek itself waits for Tick.
            resumePending = !isLive && resumePosition > 5000;
            // The second argument is true only for live streams when the FastLive setting is on.
            engine.Play(url, isLive && store.Value.FastLive);
            engine.Volume((int)volume.Value);
            // opened starts the 25 s waiting timeout in Tick, and resetting ticks restarts the
            // periodic counters.
            status.Text = L.T("Yayın açılıyor…"); opened = DateTime.UtcNow.Ticks; ticks = 0;
        }
        catch { status.Text = L.T("Yayın açılamadı. Hesabınızı veya bağlantınızı kontrol edin."); }
    }

    private void Tick()
    {
        if (engine == null) return;
        int state = engine.State;
        // hasPlayed separates a stream that ended after playing from one that ended before showing
        // anything.
        if (engine.Time > 0 || engine.Diagnostics.DisplayedFrames > 0) hasPlayed = true;
        // The resume seek waits until the engine reports the stream as seekable and longer than
        // the saved point. A resumePosition of 600000 with a Length of 0 keeps waiting.
        if (resumePending && engine.Seekable && engine.Length > resumePosition)
        {
            engine.Seek(resumePosition);
            resumePending = false;
        }
        UpdateChrome(state);
        pause.Content = state == 4 ? L.T("Devam et") : L.T("Duraklat");
        seek.IsEnabled = engine.Seekable;
        // Unless the user is dragging, the slider follows the time in thousandths of the length.
        if (!seeking && engine.Length > 0) seek.Value = engine.Time * 1000.0 / engine.Length;
        // A zero length is treated as live, so only the elapsed time is shown, followed by a live
        // suffix.
        time.Text = Clock(engine.Time) + (engine.Length > 0 ? " / " + Clock(engine.Length) : L.T(" • CANLI"));
        // States 3 and 4 get fixed texts. State 7, or state 6 before anything played, gets a
        // message built from the HTTP status, and state 6 after playback gets a completion text.
        // Any other state shows a waiting text once more than 25 s have passed since Start.
        if (state == 3) status.Text = L.T("Oynatılıyor");
        else if (state == 4) status.Text = L.T("Duraklatıldı");
        else if ((state == 7 || (state == 6 && !hasPlayed))) status.Text = ConnectionDiagnostics.PlaybackMessage(engine.HttpStatus);
        else if (state == 6) status.Text = L.T("Oynatma tamamlandı.");
        else if ((DateTime.UtcNow - new DateTime(opened)).TotalSeconds > 25)
            status.Text = L.T("Sunucudan yayın bekleniyor. Bağlantınızı kontrol edin.");
        // An engine error text replaces whatever status the chain above chose.
        if (!string.IsNullOrEmpty(engine.Error)) status.Text = engine.Error;

        // VLC describes tracks only once its decoder is running, so the menus are
        // refreshed from the live stream while it plays.
        if (++ticks % 2 == 0 && (state == 3 || state == 4)) { FillTracks(audio, false); FillTracks(subs, true); }
        // ticks advances only in the track refresh above, once per tick, so "% 2" means every
        // second and "% 30" every 15 seconds. When the stream ends after playing, position 0 is
        // reported once, and Dispose will not overwrite it.
        if (state == 6 && hasPlayed && !completionReset && checkpoint != null)
        {
            checkpoint(0, engine.Length);
            completionReset = true;
        }
        // Save progress periodically while playing or paused.
        if (ticks % 30 == 0 && (state == 3 || state == 4) && engine.Time > 0 && checkpoint != null)
            checkpoint(engine.Time, engine.Length);
        // UpdateInfo runs on every tick, so the popup text stays current and the popup reopens
        // after being closed.
        UpdateInfo();
    }

    private void ToggleInfo()
    {
        showInfo = !showInfo;
        Activity();
        UpdateInfo();
    }

    private void UpdateInfo()
    {
        if (disposed) return;
        infoButton.BorderBrush = showInfo ? Ui.Gold : Ui.Cyan;
        // The popup shows only when switched on, the window is active and not minimized, and the
        // host is visible and taller than 80 px.
        bool visible = showInfo && owner.IsActive && owner.WindowState != WindowState.Minimized
            && videoHost.IsVisible && videoHost.ActualHeight > 80;
        if (visible && engine != null)
        {
            // The refresh rate is read again every fourth tick, which is two seconds, or whenever
            // it is still unknown.
            if (ticks % 4 == 0 || displayHz == 0) displayHz = DisplayInformation.RefreshRate(screen.Handle);
            var diagnostics = engine.Diagnostics;
            infoText.Text = diagnostics.HasVideo || diagnostics.HasAudio
                ? diagnostics.Describe(displayHz) : L.T("Yayın bilgisi bekleniyor…");
            // The width is kept between 180 and 330. A host 400 wide gives 330, and a host 150
            // wide gives 180.
            infoPanel.Width = Math.Min(330, Math.Max(180, videoHost.ActualWidth - 24));
            infoPanel.MaxHeight = Math.Max(60, videoHost.ActualHeight - 24);
            infoText.FontSize = videoHost.ActualHeight < 300 ? 10 : 12;
            // The panel is aligned to the right edge with a 12 px margin. A host 800 wide gives an
            // offset of 800 − 330 − 12 = 458, and the offset is never below 12.
            infoPopup.HorizontalOffset = Math.Max(12, videoHost.ActualWidth - infoPanel.Width - 12);
        }
        infoPopup.IsOpen = visible;
    }

    /// <summary>
    /// Only closes the popup; the next UpdateInfo reopens it if it should still show.
    /// </summary>
    private void RepositionInfo(object sender, EventArgs e) { infoPopup.IsOpen = false; }
    private void ResizeInfo(object sender, SizeChangedEventArgs e) { infoPopup.IsOpen = false; }

    private void ChooseTrack(ComboBox box, bool subtitles)
    {
        if (populating || engine == null) return;
        var track = box.SelectedItem as Track;
        // Id −2 is the placeholder from FillTracks, so choosing it sends nothing, while −1 is
        // passed on to SetTrack.
        if (track == null || track.Id < -1) return;
        Activity();
        engine.SetTrack(subtitles, track.Id);
    }

    private void FillTracks(ComboBox box, bool subtitles)
    {
        // Never rebuild a track menu that is being read: doing so dismisses the
        // popup and looks like the player ignored the user's selection.
        if (box.IsDropDownOpen) return;
        // any is true only when a real track with Id 0 or above exists. Otherwise the menu shows a
        // single −2 placeholder and is disabled.
        var list = engine.Tracks(subtitles); bool any = list.Any(x => x.Id >= 0);
        if (!any) list = new List<Track> { new Track { Id = -2, Name = subtitles ? L.T("Bu yayında altyazı yok")
            : L.T("Ses bilgisi bekleniyor") } };
        populating = true;
        try
        {
            // The items are replaced only when an id or name differs, so the list is not rebuilt
            // on every second.
            bool same = box.Items.Count == list.Count && box.Items.Cast<Track>().Zip(list, (a, b) => a.Id == b.Id && a.Name == b.Name).All(x => x);
            if (!same) box.ItemsSource = list;
            box.IsEnabled = any;
            // With no match, SelectedItem becomes null. With the placeholder list, current is −2,
            // which selects the placeholder.
            int current = any ? engine.CurrentTrack(subtitles) : -2;
            box.SelectedItem = box.Items.Cast<Track>().FirstOrDefault(t => t.Id == current);
        }
        finally { populating = false; }
    }

    /// <summary>
    /// Negative times show as zero. From one hour on, whole hours are prefixed without padding, so
    /// 3725000 ms gives "1:02:05" and 125000 ms gives "02:05".
    /// </summary>
    private static string Clock(long ms) { TimeSpan t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return t.TotalHours >= 1 ? (int)t.TotalHours + t.ToString(@"\:mm\:ss") : t.ToString(@"mm\:ss"); }

    private void Fullscreen()
    {
        Activity();
        if (!full) { savedStyle = owner.WindowStyle; savedResize = owner.ResizeMode;
            // Entering fullscreen sets the window to Normal before making it borderless and not
            // resizable, then maximizes it. Leaving restores the saved style and resize mode and
            // ends at Normal. resize learns the new state either way.
            full = true; owner.WindowState = WindowState.Normal; owner.WindowStyle = WindowStyle.None;
            owner.ResizeMode = ResizeMode.NoResize; owner.WindowState = WindowState.Maximized; }
        else { full = false; owner.WindowState = WindowState.Normal; owner.WindowStyle = savedStyle;
            owner.ResizeMode = savedResize; owner.WindowState = WindowState.Normal; }
        resize(full);
    }

    private void Activity()
    {
        lastActivity = DateTime.UtcNow;
        // Any activity makes hidden chrome visible again.
        if (chromeHidden) { chromeHidden = false; heading.Visibility = controlBar.Visibility = Visibility.Visible; }
    }

    private void UpdateChrome(int state)
    {
        var pointer = System.Windows.Forms.Cursor.Position;
        // Pointer movement counts as activity only while the window is active.
        if (pointer != lastPointer) { lastPointer = pointer; if (owner.IsActive) Activity(); }
        if (state != lastState) { lastState = state; Activity(); }
        // Outside fullscreen, or in any state other than 3, the chrome is always shown.
        if (!full || state != 3) { if (chromeHidden) Activity(); return; }
        // The chrome hides after 3 s without activity, but not while seeking or while a track menu
        // is open. With a 500 ms timer, it hides between 3 and 3.5 s.
        if (!chromeHidden && owner.IsActive && !seeking && !audio.IsDropDownOpen && !subs.IsDropDownOpen
            && (DateTime.UtcNow - lastActivity).TotalSeconds >= 3)
        {
            chromeHidden = true;
            heading.Visibility = controlBar.Visibility = Visibility.Collapsed;
        }
    }

    public void Dispose()
    {
        // Dispose can be reached both from Unloaded and directly, so the second call returns at
        // once.
        if (disposed) return;
        disposed = true;
        // The final position is saved unless the ended state already reported 0, so that reset is
        // not overwritten.
        if (engine != null && checkpoint != null && engine.Time > 0 && !(completionReset && engine.State == 6))
            checkpoint(engine.Time, engine.Length);
        infoPopup.IsOpen = false;
        owner.Deactivated -= RepositionInfo;
        owner.LocationChanged -= RepositionInfo;
        owner.StateChanged -= RepositionInfo;
        videoHost.SizeChanged -= ResizeInfo;
        timer.Stop();
        owner.PreviewKeyDown -= keys;
        // Leaves fullscreen so the owner window gets its saved style back.
        if (full) Fullscreen();
        // Volume is persisted, and a failed save is ignored.
        store.Value.Volume = (int)volume.Value;
        try { store.Save(); } catch { }
        // Release the video host only once the decoder has stopped.
        if (engine != null)
        {
            // The engine is set to null first so Tick, Handle and the buttons stop using it. The
            // host is disposed on the dispatcher after StopAsync finishes, and skipped if the
            // dispatcher is shutting down.
            var dying = engine; engine = null;
            dying.StopAsync().ContinueWith(t =>
            {
                if (!Dispatcher.HasShutdownStarted)
                    Dispatcher.BeginInvoke((Action)(() => videoHost.Dispose()));
            });
        }
        else videoHost.Dispose();
    }
    private void Handle(Keys key)
    {
        if (disposed) return;
        // Escape steps back one level: it leaves fullscreen, or restores a maximized window, or
        // otherwise calls goBack.
        if (key == Keys.Escape) { if (full) Fullscreen();
            else if (owner.WindowState == WindowState.Maximized) owner.WindowState = WindowState.Normal;
            else goBack(); return; }
        if (key == Keys.F) { Fullscreen(); return; }
        if (key == Keys.I) { ToggleInfo(); return; }
        // Keys can arrive before the engine exists.
        if (engine == null) return;
        // Only one of these three comparisons can match a given key.
        if (key == Keys.Space) engine.Pause();
        if (key == Keys.Left) engine.Seek(engine.Time - 10000);
        if (key == Keys.Right) engine.Seek(engine.Time + 10000);
    }
}
}
