/*
 * Shows a rotating showcase of up to six movies, with a backdrop image, text, action buttons,
 * previous/next/pause controls and one dot per movie. SetMovies picks the movies and Move or a dot
 * click chooses one. ShowSelected then fills the labels, loads the artwork, optionally calls the
 * loader for more detail, and fades in a better backdrop when one arrives. Each slide gets a
 * revision number and a linked cancellation token, so work from an older slide is dropped. A
 * one-second DispatcherTimer advances the slides, and UpdateTimer starts it only while the control
 * is loaded, visible, not minimized, not paused or suspended, and holding at least two movies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LanleTra {
    public sealed class FeaturedMovies : Border, IDisposable {
        /// <summary>
        /// Created only when fullBackground is true and null otherwise; in that mode the image and
        /// gradient overlays go into this grid instead of the scene, and the scene itself never
        /// adds it.
        /// </summary>
        public Grid BackdropLayer { get; private set; }
        readonly Grid scene;
        readonly Image backdrop;
        readonly TextBlock title, meta, plot, notice, position;
        readonly bool immersive;
        readonly Button watch, detail, trailer, pause;
        readonly StackPanel dots;
        readonly DispatcherTimer timer;
        readonly FeaturedArtwork artwork = new FeaturedArtwork();
        /// <summary>
        /// ShowSelected ignores the Media the returned task yields and rereads the Media it passed
        /// in, so the loader's changes count only if they are made on that same object.
        /// </summary>
        readonly Func<Media, CancellationToken, System.Threading.Tasks.Task<Media>> load;
        readonly Action<Media> play, showDetail, showTrailer;
        /// <summary>
        /// Cancelled only by Dispose; every per-slide token is linked to it, so disposing also
        /// stops any slide that is still loading.
        /// </summary>
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        CancellationTokenSource slide;
        List<Media> movies = new List<Media>();
        /// <summary>
        /// -1 means nothing is selected; Move(1) from here lands on 0.
        /// </summary>
        int index = -1;
        /// <summary>
        /// Each CancelSlide bumps this number; an async step goes on only if the value it captured
        /// still matches.
        /// </summary>
        int revision;
        bool disposed, paused, suspended, loading;
        /// <summary>
        /// UTC time of the last slide change or timer restart; the tick handler measures the 8 and
        /// 20 second waits from it.
        /// </summary>
        DateTime changed;
        Window owner;
        /// <summary>
        /// Returns null whenever the index is out of range, such as -1 after Empty, which is why
        /// the button handlers check for null.
        /// </summary>
        public Media Selected { get { return index < 0 || index >= movies.Count ? null : movies[index]; } }
        public bool IsRotating { get { return timer.IsEnabled; } }
        public FeaturedMovies(Func<Media, CancellationToken, System.Threading.Tasks.Task<Media>> loader,
 Action<Media> onPlay, Action<Media> onDetail, Action<Media> onTrailer, bool fullBackground = false) {
            immersive = fullBackground; load = loader; play = onPlay; showDetail = onDetail;
            showTrailer = onTrailer; Name = "MovieHero"; Height = 360; Margin = new Thickness(6,8,6,12);
            CornerRadius = new CornerRadius(18); BorderBrush = new SolidColorBrush(Color.FromArgb(90,91,217,255));
            BorderThickness = new Thickness(1); Background = new SolidColorBrush(Color.FromRgb(8,22,38));
            if (immersive) { Height = 330; Margin = new Thickness(6,0,6,8); CornerRadius = new CornerRadius(0); BorderThickness = new Thickness(0); Background = Brushes.Transparent; }
            scene = new Grid { ClipToBounds = true }; Child = scene; var bg = scene;
            if (immersive) { BackdropLayer = new Grid { Name = "HomeMovieBackground", ClipToBounds = true, IsHitTestVisible = false, Background = new SolidColorBrush(Color.FromRgb(5,15,28)) }; bg = BackdropLayer; }
            // Height tracks width within limits: immersive uses 22% clamped to 330–460, so a width
            // of 1800 gives 396; otherwise 28% clamped to 360–620, so a width of 1000 gives 280
            // and is raised to 360. The 0.5 tolerance keeps tiny changes from resetting Height.
            scene.SizeChanged += (s,e) => { if (scene.ActualWidth > 0 && scene.ActualHeight > 0) { if (!immersive) scene.Clip = new RectangleGeometry(new Rect(0,0,scene.ActualWidth,scene.ActualHeight),17,17); double next = immersive ? Math.Max(330, Math.Min(460, scene.ActualWidth * 0.22)) : Math.Max(360, Math.Min(620, scene.ActualWidth * 0.28)); if (Math.Abs(Height - next) > .5) Height = next; if (backdrop!=null && !immersive) backdrop.Width = scene.ActualWidth * .65; } };
            backdrop = new Image { Name = "MovieHeroBackdrop", Stretch = immersive ? Stretch.UniformToFill : Stretch.Uniform, HorizontalAlignment = immersive ? HorizontalAlignment.Stretch : HorizontalAlignment.Right, VerticalAlignment = immersive ? VerticalAlignment.Stretch : VerticalAlignment.Center }; bg.Children.Add(backdrop);
            var left = new LinearGradientBrush { StartPoint = new Point(0,.5), EndPoint = new Point(1,.5) };
            left.GradientStops.Add(new GradientStop(Color.FromArgb(250,5,15,28),0)); left.GradientStops.Add(new GradientStop(Color.FromArgb(232,5,15,28),.28));
            left.GradientStops.Add(new GradientStop(Color.FromArgb(70,5,15,28),.48)); left.GradientStops.Add(new GradientStop(Color.FromArgb(0,5,15,28),.65));
            bg.Children.Add(new Border { Background = left, IsHitTestVisible = false });
            var bottom = new LinearGradientBrush { StartPoint = new Point(0,0), EndPoint = new Point(0,1) };
            bottom.GradientStops.Add(new GradientStop(Color.FromArgb(0,5,15,28), immersive ? .38 : .72)); bottom.GradientStops.Add(new GradientStop(Color.FromArgb(235,5,15,28),1));
            bg.Children.Add(new Border { Background = bottom, IsHitTestVisible = false });
            if (immersive) { var top = new LinearGradientBrush { StartPoint = new Point(0,0), EndPoint = new Point(0,1) }; top.GradientStops.Add(new GradientStop(Color.FromArgb(180,5,15,28),0)); top.GradientStops.Add(new GradientStop(Color.FromArgb(0,5,15,28),.22)); bg.Children.Add(new Border { Background = top, IsHitTestVisible = false }); }
            var body = new StackPanel { Margin = new Thickness(30,22,30,60), HorizontalAlignment = HorizontalAlignment.Left,
 VerticalAlignment = VerticalAlignment.Center, MaxWidth = 550 };
            // The text column gets 42% of the width, clamped to 290–550; 1000 wide gives 420.
            scene.SizeChanged += (s,e)=> body.MaxWidth = Math.Min(550, Math.Max(290, scene.ActualWidth * .42));
            body.Children.Add(new TextBlock { Text = L.T("SİNEMA VİTRİNİ"), Foreground = Ui.Cyan, FontSize = 12,
 FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,12) });
            title = new TextBlock { Name = "MovieHeroTitle", Text = L.T("Filmleriniz burada"), FontSize = 34,
 FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap,
 TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 90 }; body.Children.Add(title);
            meta = new TextBlock { Foreground = Ui.Gold, FontSize = 14, Margin = new Thickness(0,8,0,9),
 TextTrimming = TextTrimming.CharacterEllipsis }; body.Children.Add(meta);
            plot = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(208,221,233)), FontSize = 14,
 TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
 MaxHeight = 60, Margin = new Thickness(0,0,0,12) }; body.Children.Add(plot);
            var actions = new WrapPanel(); body.Children.Add(actions);
            watch = Ui.Button(L.T("▶ Hemen izle"), delegate { if (Selected!=null) play(Selected); });
            watch.Name = "FeaturedWatch";
            watch.Background = Ui.Gold; watch.Foreground = new SolidColorBrush(Color.FromRgb(5,15,28)); watch.BorderBrush = Ui.Gold;
            detail = Ui.Button(L.T("ⓘ Detay"), delegate { if (Selected!=null) showDetail(Selected); });
            detail.Name = "FeaturedDetail";
            trailer = Ui.Button(L.T("▷ Fragman izle"), delegate { if (Selected!=null && !string.IsNullOrEmpty(Selected.Trailer)) showTrailer(Selected); });
            trailer.Name = "FeaturedTrailer";
            foreach (var b in new[]{watch,detail,trailer}) { b.Padding = new Thickness(14,8,14,8); b.Margin = new
            Thickness(0,0,8,0); actions.Children.Add(b); }
            notice = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(159,182,201)),
 Margin = new Thickness(0,8,0,0) }; body.Children.Add(notice); scene.Children.Add(body);
            var controls = new DockPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(30,0,24,16) };
 scene.Children.Add(controls);
            var right = new StackPanel { Orientation = Orientation.Horizontal };
 DockPanel.SetDock(right, Dock.Right); controls.Children.Add(right);
            var prev = Ui.Button("‹", delegate { Move(-1); }); prev.Name = "FeaturedPrevious"; prev.ToolTip = L.T("Önceki film");
            var next = Ui.Button("›", delegate { Move(1); }); next.Name = "FeaturedNext"; next.ToolTip = L.T("Sonraki film");
            // Toggling only flips the flag and the glyph; UpdateTimer then decides whether
            // rotation may resume.
            pause = Ui.Button("Ⅱ", delegate { paused = !paused; pause.Content = paused ? "▶" : "Ⅱ";
 pause.ToolTip = L.T(paused ? "Geçişleri sürdür" : "Geçişleri duraklat"); UpdateTimer(); });
            pause.Name = "FeaturedPause"; pause.ToolTip = L.T("Geçişleri duraklat");
            position = new TextBlock { Foreground = Brushes.White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10,0,12,0) };
 right.Children.Add(position);
            // The accessible name is read from ToolTip, so each of these three buttons must have
            // its tooltip set before this loop, or ToString would run on null.
            foreach (var b in new[]{prev,pause,next}) { b.Width = 34; b.Height = 30; b.Padding = new Thickness(0); b.FontSize = 20; b.Margin = new Thickness(3,0,3,0); AutomationProperties.SetName(b, b.ToolTip.ToString()); right.Children.Add(b); }
            dots = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center }; controls.Children.Add(dots);
            // The action buttons stay disabled until ShowSelected enables them for a real movie.
            watch.IsEnabled = detail.IsEnabled = trailer.IsEnabled = false;
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Advances only when neither the mouse nor keyboard focus is inside, and at least 8
            // seconds have passed; while artwork or detail is still loading it waits up to 20
            // seconds instead.
            timer.Tick += delegate { double since = (DateTime.UtcNow - changed).TotalSeconds; if (!IsMouseOver &&
 !IsKeyboardFocusWithin && since >= 8 && (!loading || since >= 20)) Move(1); };
            // The window is looked up at load time because the control may not have one when it is
            // built; the handler is removed again on Unloaded and in Dispose.
            Loaded += delegate { owner = Window.GetWindow(this); if (owner != null) owner.StateChanged += OwnerStateChanged; UpdateTimer(); };
            Unloaded += delegate { timer.Stop(); if (owner != null) { owner.StateChanged -= OwnerStateChanged; owner = null; } };
            IsVisibleChanged += delegate { UpdateTimer(); };
        }
        public void SetMovies(IEnumerable<Media> values) { if (disposed) return;
            // Keeps only "vod" items, drops later duplicates of the same Key while keeping the
            // first, and caps the list at six.
            movies = values.Where(x=>x.Kind=="vod").GroupBy(x=>x.Key).Select(x=>x.First()).Take(6).ToList();
            index = -1; if (movies.Count > 0) Move(1); else Empty(L.T("Henüz film bulunamadı.")); }
        /// <summary>
        /// Puts the control into its empty state: it cancels any slide in flight, clears the list
        /// and artwork, and disables every button, including pause.
        /// </summary>
        public void Empty(string message) { if (disposed) return; timer.Stop(); movies.Clear(); index = -1; CancelSlide();
            title.Text = L.T("Filmleriniz burada"); meta.Text = ""; plot.Text = message; notice.Text = ""; position.Text = "";
            backdrop.Source = null; dots.Children.Clear(); watch.IsEnabled = detail.IsEnabled = trailer.IsEnabled =
            pause.IsEnabled = false; }
        /// <summary>
        /// Adding Count before the modulo keeps a step of -1 non-negative: with 6 movies, index 0
        /// and step -1 give (0-1+6)%6 = 5.
        /// </summary>
        public void Move(int step) { if (disposed || movies.Count == 0) return; index = (index + step +
 movies.Count) % movies.Count; changed = DateTime.UtcNow; ShowSelected(); }
        /// <summary>
        /// Bumping revision first makes Current false for every earlier slide, even one whose
        /// awaited call has already finished.
        /// </summary>
        void CancelSlide() { revision++; if (slide != null) { slide.Cancel(); slide.Dispose(); slide = null; } }
        async void ShowSelected() {
            // Cancelling the previous slide before anything else means only one slide's loads run
            // at a time; the new token also ends if lifetime is cancelled.
            CancelSlide(); loading = true; var local = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            slide = local; int stamp = revision; var media = Selected;
            // The running fade is removed first, because an animated Opacity would override the
            // local value of 1.
            backdrop.BeginAnimation(OpacityProperty,null); backdrop.Source=null; backdrop.Opacity=1;
            title.Text = media.Name; watch.IsEnabled = detail.IsEnabled = true; pause.IsEnabled = movies.Count>1;
            UpdateLabels(media); RenderDots(); UpdateTimer();
            // Cancellation ends quietly; any other failure leaves the current labels in place and
            // shows a retry hint, but only if this slide is still current.
            try {
                // Falls back to the poster image when there is no backdrop, so something appears
                // at once.
                string asset = string.IsNullOrEmpty(media.Backdrop) ? media.Image : media.Backdrop;
                if (!string.IsNullOrEmpty(asset)) { var first = await artwork.Load(asset,local.Token); if (Current(stamp)) SetImage(first); }
                if (!Current(stamp)) return;
                // Detail is fetched once per movie; the labels are refreshed afterwards because
                // the loader may have filled in plot, rating or trailer.
                if (!media.FeaturedDetailLoaded && load!=null) { await load(media,local.Token); if (!Current(stamp)) return; UpdateLabels(media); }
                // A second load happens only when a backdrop exists and differs from what was
                // shown, for example when the detail load added one.
                if (!string.IsNullOrEmpty(media.Backdrop) && media.Backdrop !=
 asset) { var image = await artwork.Load(media.Backdrop,local.Token); if (Current(stamp) && image!=null) SetImage(image); }
            } catch (OperationCanceledException) {}
            catch { if (Current(stamp)) { UpdateLabels(media); notice.Text = L.T("Bilgiler alınamadı. Detay ile tekrar deneyin."); } }
            finally { if (Current(stamp)) loading = false; }
        }
        /// <summary>
        /// True only if this control is not disposed, no newer slide has started, and lifetime has
        /// not been cancelled.
        /// </summary>
        bool Current(int stamp) { return !disposed && stamp == revision && !lifetime.IsCancellationRequested; }
        void SetImage(BitmapSource image) { if (image == null) return; backdrop.Source = image; if (immersive) {
 // In immersive mode, images at least 1.2 times wider than tall fill the area: 1920×1080 (ratio
 // 1.78) fills it, while a 1000×1500 poster is fitted and pinned right.
 bool wide = image.PixelWidth >= image.PixelHeight * 1.2; backdrop.Stretch = wide ? Stretch.UniformToFill : Stretch.Uniform;
 backdrop.HorizontalAlignment = wide ? HorizontalAlignment.Stretch : HorizontalAlignment.Right; }
            // Any earlier transform is reset, then the image fades from 0 to 1 over 650 ms.
            backdrop.RenderTransform = Transform.Identity; backdrop.BeginAnimation(OpacityProperty,
 new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(650))); }
        void UpdateLabels(Media media) { title.Text = media.Name; var parts = new List<string>();
            if (!string.IsNullOrEmpty(media.Year)) parts.Add(media.Year);
            if (!string.IsNullOrEmpty(media.Genre)) parts.Add(media.Genre);
            if (!string.IsNullOrEmpty(media.Duration)) parts.Add(media.Duration);
            // Only non-empty parts are joined, so a movie with year and rating alone shows just
            // those two with a single separator.
            if (!string.IsNullOrEmpty(media.Rating)) parts.Add("★ " + media.Rating); meta.Text = string.Join("  •  ", parts);
            plot.Text = string.IsNullOrWhiteSpace(media.Plot) ? L.T("Film ayrıntılarını keşfedin ve izlemeye başlayın.") : media.Plot;
            trailer.IsEnabled = !string.IsNullOrEmpty(media.Trailer); trailer.ToolTip = L.T(trailer.IsEnabled ? "Fragman tarayıcıda açılır." : "Bu film için fragman bağlantısı yok.");
            // The notice shows the trailer hint when a trailer exists, otherwise no-trailer once
            // detail has loaded, and a loading message before that.
            notice.Text = trailer.IsEnabled ? L.T("Fragman tarayıcıda açılır.") : media.FeaturedDetailLoaded ? L.T("Bu film için fragman bağlantısı yok.") : L.T("Film bilgileri yükleniyor…"); }
        /// <summary>
        /// Dots are rebuilt on every slide change; the position reads like "3 / 6" from the
        /// zero-based index.
        /// </summary>
        void RenderDots() { dots.Children.Clear(); position.Text = (index+1) + " / " + movies.Count;
            // A dot click jumps straight to its movie without the wrap arithmetic in Move; the
            // current dot is drawn wider (26) and in gold.
            for (int i=0;i<movies.Count;i++) { int item=i; var dot=Ui.Button("", delegate { index=item; changed=DateTime.UtcNow; ShowSelected(); }); dot.Width=i==index?26:10; dot.Height=6;
 dot.Margin=new Thickness(0,0,7,0); dot.Padding=new Thickness(0); dot.BorderThickness=new Thickness(0); dot.Background=i==index?Ui.Gold:new SolidColorBrush(Color.FromRgb(104,126,147)); dot.ToolTip=movies[i].Name; AutomationProperties.SetName(dot,movies[i].Name); dots.Children.Add(dot); } }
        void OwnerStateChanged(object sender, EventArgs e) { UpdateTimer(); }
        /// <summary>
        /// The timer always stops first and restarts only if every condition holds; restarting also
        /// resets changed, so the 8-second wait starts over.
        /// </summary>
        void UpdateTimer(){ timer.Stop(); if(!disposed && !paused && !suspended && movies.Count>1 && IsLoaded && IsVisible && (owner==null || owner.WindowState!=WindowState.Minimized)){ changed=DateTime.UtcNow; timer.Start(); } }
        /// <summary>
        /// Hidden keeps BackdropLayer's layout space while it disappears; suspending also stops any
        /// scale animation on the backdrop, and resuming defers to UpdateTimer.
        /// </summary>
        public void Suspend(bool value){ suspended=value; if(BackdropLayer!=null) BackdropLayer.Visibility=value?Visibility.Hidden:Visibility.Visible; if(value){timer.Stop(); if(backdrop.RenderTransform is ScaleTransform t){t.BeginAnimation(ScaleTransform.ScaleXProperty,null);t.BeginAnimation(ScaleTransform.ScaleYProperty,null);}} else UpdateTimer(); }
        /// <summary>
        /// Runs its steps only once; lifetime is cancelled before the slide token and artwork are
        /// released, so pending loads see cancellation instead of disposed objects.
        /// </summary>
        public void Dispose(){ if (disposed) return; disposed = true; timer.Stop(); if (owner!=null) { owner.StateChanged -= OwnerStateChanged; owner=null; } lifetime.Cancel(); CancelSlide(); artwork.Dispose(); lifetime.Dispose(); }
    }
}
