/*
 * Holds the controller's shared state and connects the main window's header buttons, its
 * one-second clock, its key handling and its close cleanup. It also keeps the language, view-mode,
 * login and watch-history data in Store. Every page change goes through Navigate, which tears down
 * the player, featured strip, EPG and owned dialogs, replaces the navigation token and returns a
 * new generation number; Current(stamp) reports whether a stamp is still the latest and the window
 * is still open. Preference changes write to store.Value, call store.Save, and put back the old
 * value if saving throws. Logins and watch history are keyed by AccountKey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
namespace LanleTra
{
    public partial class MainController
    {
        const int PageSize = 48;
        readonly Window window;
        readonly Grid page;
        readonly TextBlock status;
        readonly Store store;
        readonly string panelUrl;
        readonly DispatcherTimer clock;
        ComboBox headerLanguage;
        Api api;
        CatalogSession catalogs;
        bool connected, closed;
        Server selected;
        string expiry = "";
        /// <summary>
        /// Incremented by Navigate; a stamp taken before a later navigation no longer passes
        /// Current.
        /// </summary>
        int generation;
        /// <summary>
        /// Cancelled, disposed and replaced by every Navigate, and cancelled when the window
        /// closes.
        /// </summary>
        CancellationTokenSource navigation = new CancellationTokenSource();
        PlayerView activePlayer;
        IInputElement beforePlayer;
        Media currentPlaybackMedia;
        Dictionary<string, Catalog> cache = new Dictionary<string, Catalog>();
        Panel cards;
        ScrollViewer catalogScroll;
        ListBox categories;
        TextBox search;
        TextBlock count;
        Button previous, next;
        string quickFilter;
        int currentPage;
        CancellationTokenSource epgRequest;
        DateTime nextEpgRefresh;
        /// <summary>
        /// Programme labels of the live cards built so far, each paired with its media by
        /// MediaButton.
        /// </summary>
        readonly List<ChannelProgramme> visibleEpg = new List<ChannelProgramme>();
        /// <summary>
        /// channelQueue is the list of live channels the player steps through, built from filtered
        /// when playback starts.
        /// </summary>
        List<Media> channelQueue = new List<Media>(), shown = new List<Media>(), filtered = new List<Media>();
        /// <summary>
        /// channelIndex is -1 while no channel is playing; StopPlayer resets it to that value.
        /// </summary>
        int channelIndex = -1; string kind = "live"; FeaturedMovies featured;
        public MainController(Window w, string panel)
        {
            // A null panel selects the built-in endpoint and, below, the Data folder. A given
            // panel uses TestData, which keeps the two stores apart.
            window = w; this.panelUrl = panel ?? "https://panel.example/client-api/v1/servers?app=windows"; api = new Api(panelUrl); catalogs = new CatalogSession(api);
            page = (Grid)w.FindName("Page"); status = (TextBlock)w.FindName("Status");
            // Data is kept per Windows user, for example BaseDirectory\Data\<user name>.
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, panel == null ? "Data" : "TestData", Environment.UserName);
            // The stored language is applied before any labels are built.
            store = new Store(dir); L.Set(store.Value.Language);
            // When the header language changes, the account is refreshed. If it is logged in, the
            // login page is rebuilt; otherwise only the header is relabelled. A cancellation whose
            // token was actually cancelled only relabels the header and shows no error.
            this.headerLanguage = LanguageSelector(async () =>
            {
                try { var account = await FiveKClient.RefreshAsync(store, false); if (account != null && account.LoggedIn) await ShowLogin(false); else ApplyHeaderLanguage(); }
                catch (OperationCanceledException x) when (x.CancellationToken.IsCancellationRequested) { ApplyHeaderLanguage(); }
                catch (Exception x) { ApplyHeaderLanguage(); Ui.Error(window, x.Message); }
            });
            // The selector starts collapsed; Settings collapses it again while that page is open.
            headerLanguage.Name = "HeaderLanguageSelector"; headerLanguage.Width = 84; headerLanguage.MinWidth = 84; headerLanguage.Margin = new Thickness(3,0,3,0); headerLanguage.Padding = new Thickness(4,6,4,6); headerLanguage.Visibility = Visibility.Collapsed; ((ContentControl)w.FindName("HeaderLanguageHost")).Content = headerLanguage; ApplyHeaderLanguage();
            ((Grid)w.FindName("Shell")).Background = new ImageBrush(Ui.Bitmap(Ui.Asset("background1.png"), 0)) { Stretch = Stretch.UniformToFill };
            ((Image)w.FindName("Logo")).Source = Ui.Bitmap(Ui.Asset("home_logo.png"), 0);
            // A missing or unreadable icon file is ignored, and the default icon stays.
            try { window.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanleTra.ico"))); } catch { }
            ((Button)w.FindName("HomeButton")).Click += (s, e) => ShowHome();
            ((Button)w.FindName("ServerButton")).Click += async (s, e) => { try { var account = await FiveKClient.RefreshAsync(store, false); if (account != null && account.LoggedIn) await ShowLogin(false); } catch (OperationCanceledException x) when (x.CancellationToken.IsCancellationRequested) { } catch (Exception x) { Ui.Error(window, x.Message); } };
            ((Button)w.FindName("RefreshButton")).Click += async (s, e) => { try { var account = await FiveKClient.RefreshAsync(store, false); if (account != null && account.LoggedIn) await RefreshAll(); } catch (OperationCanceledException x) when (x.CancellationToken.IsCancellationRequested) { } catch (Exception x) { Ui.Error(window, L.T("Yenileme olmadı: ") + x.Message); } };
            ((Button)w.FindName("SettingsButton")).Click += (s, e) => Settings();
            ((Button)w.FindName("LogoutButton")).Click += async (s, e) => await Logout();
            ((Button)w.FindName("BackButton")).Click += (s, e) => Back();
            clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Each tick updates the clock text and refreshes the programme labels.
            clock.Tick += (s, e) => { UpdateClock(); RefreshVisibleEpg(); };
            clock.Start();
            // After the login page is shown, FiveKClient.Observe takes two callbacks, and both are
            // moved to the UI thread with Dispatcher.BeginInvoke. A status message that is still
            // null after ApplyEnglishOnly sets the status to its current text, so nothing changes.
            // The update callback refreshes the clock and reloads the data through RefreshAll.
            w.Loaded += async (s, e) => { await ShowLogin(false); await FiveKClient.Observe(api.AccessToken, m => window.Dispatcher.BeginInvoke(new Action(() => { L.ApplyEnglishOnly(ref m); SetStatus(m ?? (window.FindName("Status") is TextBlock x ? x.Text : null)); })), async u => await window.Dispatcher.BeginInvoke(new Func<Task>(async () => { UpdateClock(); await RefreshAll(); }))); };
            // Closing removes the player and featured strip while the window still exists. Closed
            // then sets closed, so Current returns false, cancels pending navigation work and
            // disposes the services.
            w.Closing += (s, e) => { StopFeatured(); StopPlayer(); };
            w.Closed += (s, e) => { closed = true; navigation.Cancel(); catalogs.Dispose(); clock.Stop(); api.Dispose(); };
            w.PreviewKeyDown += (s, e) =>
            {
                // Esc and F11 change the window state only while no player is open; otherwise they
                // are left to the player.
                if (e.Key == Key.Escape && activePlayer == null && w.WindowState == WindowState.Maximized) { w.WindowState = WindowState.Normal; e.Handled = true; }
                else if (e.Key == Key.F11 && activePlayer == null) { w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; e.Handled = true; }
            };
        }
        void SetStatus(string text) { status.Text = text; }
        /// <summary>
        /// Gives text such as "05 March 2025  •  14:07", with the month name taken from the active
        /// culture.
        /// </summary>
        void UpdateClock() { ((TextBlock)window.FindName("Clock")).Text = DateTime.Now.ToString("dd MMMM yyyy  •  HH:mm", L.Culture); }
        void ApplyHeaderLanguage()
        {
            window.Language = System.Windows.Markup.XmlLanguage.GetLanguage(L.Culture.Name);
            var labels = new Dictionary<string, string>
            {
                {"BackButton","← Geri"}, {"HomeButton","Ana sayfa"}, {"ServerButton","Sunucu / Hesap"},
                {"RefreshButton","↻ Yenile"}, {"SettingsButton","Ayarlar"}, {"LogoutButton","Hesaptan çık"}
            };
            // Each key must name a Button in the window; otherwise the cast or the Content
            // assignment fails.
            foreach (var label in labels) ((Button)window.FindName(label.Key)).Content = L.T(label.Value);
            if (headerLanguage != null)
            {
                // Setting SelectedValue to the active code keeps the header selector in step after
                // a change made on the settings page. The selector's handler ignores this, because
                // the code already matches.
                headerLanguage.SelectedValue = L.Code;
                string languageLabel = L.T("Dil");
                headerLanguage.ToolTip = languageLabel;
                System.Windows.Automation.AutomationProperties.SetName(headerLanguage, languageLabel);
            }
            UpdateClock();
        }
        bool ChangeLanguage(string code)
        {
            // Only "de" is kept, and any other code becomes "tr"; for example "en" is treated as
            // "tr". The method returns true when the language is already active or was saved, and
            // false after a failed save has been rolled back.
            code = code == "de" ? "de" : "tr";
            if (code == L.Code) return true;
            string previous = store.Value.Language;
            store.Value.Language = code;
            try { store.Save(); }
            catch
            {
                store.Value.Language = previous;
                Ui.Error(window, L.T("Dil seçimi kaydedilemedi. Lütfen yeniden deneyin."));
                return false;
            }
            // The language is switched only after the save succeeds, so the shown language and the
            // stored one stay the same.
            L.Set(code); ApplyHeaderLanguage();
            return true;
        }
        /// <summary>
        /// Builds a two-language selector. redraw runs only after a change is saved, and a failed
        /// change reselects the current language.
        /// </summary>
        ComboBox LanguageSelector(Action redraw)
        {
            var languages = new[] { new Category { Id = "tr", Name = "Türkçe" }, new Category { Id = "de", Name = "Deutsch" } };
            ComboBox selector = new ComboBox
            {
                Name = "LanguageSelector", ItemsSource = languages, DisplayMemberPath = "Name", SelectedValuePath = "Id",
                SelectedValue = L.Code, MinWidth = 160, ToolTip = L.T("Dil")
            };
            System.Windows.Automation.AutomationProperties.SetName(selector, L.T("Dil"));
            selector.SelectionChanged += (_, selectedLanguage) =>
            {
                // Anything other than exactly one added Category is ignored, as is the current
                // code. That also makes the reselection after a failed change a no-op.
                string code = selectedLanguage.AddedItems.Count == 1 && selectedLanguage.AddedItems[0] is Category language ? language.Id : null;
                if (code == null || code == L.Code) return;
                if (ChangeLanguage(code)) redraw(); else selector.SelectedValue = L.Code;
            };
            return selector;
        }
        /// <summary>
        /// Either of the two marker values is shown in the active language; any other expiry text
        /// is passed through unchanged.
        /// </summary>
        string ExpiryText { get { return expiry == "Sınırsız" || expiry == "Unbegrenzt" ? L.T("Sınırsız") : expiry; } }
        /// <summary>
        /// Any ViewMode other than "list", including null, means the grid view.
        /// </summary>
        bool IsList { get { return store.Value.ViewMode == "list"; } }
        FrameworkElement ViewSelector(Action redraw)
        {
            StackPanel bar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            TextBlock label = Ui.Text(L.T("Görünüm"), 16, Ui.Cyan); label.VerticalAlignment = VerticalAlignment.Center; label.Margin = new Thickness(8, 0, 8, 0);
            Button grid = new Button { Name = "GridViewButton", Content = L.T("▦ Kareler"), Padding = new Thickness(12,6,12,6) }, list = new Button { Name = "ListViewButton", Content = L.T("☰ Liste"), Padding = new Thickness(12,6,12,6) };
            bar.Children.Add(label); bar.Children.Add(grid); bar.Children.Add(list);
            Action update = () => {
                // The active mode's button gets a gold border 2 wide; the other gets a cyan border
                // 1 wide.
                grid.BorderBrush = IsList ? Ui.Cyan : Ui.Gold; list.BorderBrush = IsList ? Ui.Gold : Ui.Cyan;
                grid.BorderThickness = new Thickness(IsList ? 1 : 2); list.BorderThickness = new Thickness(IsList ? 2 : 1);
            }; update();
            Action<string> choose = mode => {
                if (store.Value.ViewMode == mode) return;
                string old = store.Value.ViewMode; store.Value.ViewMode = mode;
                // If saving fails, the old mode is restored and the buttons and page are left as
                // they were. redraw runs only after a successful save.
                try { store.Save(); } catch { store.Value.ViewMode = old; Ui.Error(window, L.T("Görünüm kaydedilemedi. Lütfen yeniden deneyin.")); return; }
                update(); redraw();
            };
            grid.Click += (s,e)=>choose("grid"); list.Click += (s,e)=>choose("list");
            return bar;
        }
        /// <summary>
        /// Teardown runs before the page is cleared. For example, if generation goes from 7 to 8,
        /// work holding stamp 7 then fails Current.
        /// </summary>
        int Navigate()
        {
            StopFeatured();
            StopPlayer();
            StopEpg();
            // ToArray takes a copy first, because closing a window changes OwnedWindows during the
            // loop.
            foreach (var owned in window.OwnedWindows.Cast<Window>().ToArray()) owned.Close();
            navigation.Cancel(); navigation.Dispose(); navigation = new CancellationTokenSource();
            page.Children.Clear(); return ++generation;
        }
        bool Current(int stamp) { return !closed && stamp == generation; }
        void Footer()
        {
            ((Button)window.FindName("BackButton")).IsEnabled = connected; ((Button)window.FindName("LogoutButton")).IsEnabled = connected;
            // The connected branch reads selected.Name, so selected must be set whenever connected
            // is true.
            SetStatus(connected ? selected.Name + L.T("  •  Hesap bitişi: ") + ExpiryText : L.T("LANLETRA • Windows  |  Cihaz: ") + store.Value.Mac);
        }
        /// <summary>
        /// Back first closes the player, then the most recent visible dialog, and otherwise goes
        /// home, but only when connected.
        /// </summary>
        void Back() { if (activePlayer != null) StopPlayer(); else { var dialog = window.OwnedWindows.Cast<Window>().LastOrDefault(x => x.IsVisible); if (dialog != null) dialog.Close(); else if (connected) ShowHome(); } }
        async Task<List<Server>> FetchServers(CancellationToken ct)
        {
            List<Server> servers;
            // Every failure becomes an InvalidOperationException with a message for the user.
            // Timeouts and cancellations, including cancellation through ct, which raises
            // TaskCanceledException, get their own message.
            try { servers = (await api.Servers(ct)).ToList(); } catch (Exception x) { if (IsTimeout(x)) throw new InvalidOperationException(L.T("Hesap zamanı doldu. Lütfen YENİ KOD al düğmesiyle devam edin.")); throw new InvalidOperationException(Ui.ErrorMessage(x)); }
            // Kept for the login page, which falls back on the last list when the panel does not answer.
            store.Value.Servers = servers;
            // A failed save is ignored; the list stays in memory and is still returned.
            try { store.Save(); } catch { }
            return servers;
        }
        static bool IsTimeout(Exception x) { return x is TimeoutException || x is TaskCanceledException; }
        /// <summary>
        /// For example, "  User1 " becomes "account:user1", so keys are case-insensitive and ignore
        /// surrounding spaces.
        /// </summary>
        string AccountKey(string user) { return "account:" + (user ?? "").Trim().ToLowerInvariant(); }
        /// <summary>
        /// Falls back to the stored SelectedLogin value when api.User is blank.
        /// </summary>
        string WatchKey() { return AccountKey(string.IsNullOrWhiteSpace(api.User) ? store.Value.SelectedLogin : api.User); }
        WatchHistory CurrentWatchHistory()
        {
            if (store.Value.WatchHistory == null) store.Value.WatchHistory = new Dictionary<string, WatchHistory>();
            // The history dictionary and this account's entry are created when first needed; a
            // null entry is replaced with an empty history.
            WatchHistory history; if (!store.Value.WatchHistory.TryGetValue(WatchKey(), out history) || history == null) { history = new WatchHistory(); store.Value.WatchHistory[WatchKey()] = history; }
            return history;
        }
        void SaveWatch(Media media, long position, long length)
        {
            // Items with no Id or Kind are not recorded.
            if (media == null || string.IsNullOrEmpty(media.Id) || string.IsNullOrEmpty(media.Kind)) return;
            WatchHistoryStore.Save(store.Value, WatchKey(), media, position, length);
            try { store.Save(); } catch { }
        }
        Login FindSavedLogin(string user)
        {
            // The user name is compared trimmed and case-insensitively, and the first match in
            // dictionary order is returned.
            return store.Value.Logins.Values.FirstOrDefault(x => x != null && string.Equals((x.User ?? "").Trim(), (user ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }
        bool IsSelectedAccount(Login x) { return x != null && AccountKey(x.User) == store.Value.SelectedLogin; }
        bool UsesSelectedServer(Login x) { return x != null && x.ServerKey == store.Value.Selected; }
        static bool IsUsableLogin(Login x) { return x != null && !string.IsNullOrWhiteSpace(x.User) && !string.IsNullOrEmpty(x.Password); }
        void SaveLogin(Login login, string serverKey, bool remember)
        {
            // These copies let all three fields be restored if the save below throws.
            var oldLogins = new Dictionary<string, Login>(store.Value.Logins); string oldSelected = store.Value.Selected, oldUser = store.Value.SelectedLogin;
            string accountKey = AccountKey(login.User);
            // Every saved entry for the same user is removed, whatever its key, so an account is
            // stored at most once.
            foreach (string key in store.Value.Logins.Where(x => x.Value != null && string.Equals((x.Value.User ?? "").Trim(), (login.User ?? "").Trim(), StringComparison.OrdinalIgnoreCase)).Select(x => x.Key).ToList()) store.Value.Logins.Remove(key);
            if (remember) { login.ServerKey = serverKey; store.Value.Logins[accountKey] = login; store.Value.SelectedLogin = accountKey; }
            else if (store.Value.SelectedLogin == accountKey) store.Value.SelectedLogin = null;
            if (!String.IsNullOrEmpty(serverKey)) store.Value.Selected = serverKey;
            // On failure, the logins and both selections are restored before an error for the user
            // is thrown.
            try { store.Save(); } catch { store.Value.Logins = oldLogins; store.Value.Selected = oldSelected; store.Value.SelectedLogin = oldUser; throw new InvalidOperationException(L.T("Giriş kaydedilemedi. Lütfen yeniden deneyin.")); }
        }
        void FillSavedUsers(StackPanel target, Action<Login> choose)
        {
            target.Children.Clear();
            // Users are deduplicated by trimmed name, ignoring case, and the first entry for each
            // name is kept.
            var users = store.Value.Logins.Values.Where(x => x != null && !String.IsNullOrWhiteSpace(x.User)).GroupBy(x => (x.User ?? "").Trim(), StringComparer.OrdinalIgnoreCase).Select(x => x.First()).ToList();
            if (users.Count == 0) { target.Children.Add(Ui.Text(L.T("Henüz kayıtlı kullanıcı yok."), 14, Ui.Cyan)); return; }
            foreach (Login account in users)
            {
                StackPanel box = new StackPanel(); box.Children.Add(Ui.Text(account.User, 17, Ui.Cyan)); box.Children.Add(Ui.Text(L.T("Bağlanmak için seç"), 12));
                Button open = Ui.Button("", () => choose(account)); open.Content = box; open.HorizontalContentAlignment = HorizontalAlignment.Left; open.Margin = new Thickness(0, 4, 0, 4); open.Padding = new Thickness(12, 8, 12, 8);
                Button del = Ui.Button(L.T("Sil"), () => {
                    var oldLogins = new Dictionary<string, Login>(store.Value.Logins);
                    // Deleting removes every entry for that user. On success the list is rebuilt;
                    // if the save fails, the old logins are restored.
                    foreach (string key in store.Value.Logins.Where(x => x.Value != null && String.Equals((x.Value.User ?? "").Trim(), (account.User ?? "").Trim(), StringComparison.OrdinalIgnoreCase)).Select(x => x.Key).ToList()) store.Value.Logins.Remove(key);
                    try { store.Save(); FillSavedUsers(target, choose); }
                    catch { store.Value.Logins = oldLogins; Ui.Error(window, L.T("Kayıtlı kullanıcı silinemedi. Lütfen yeniden deneyin.")); }
                }); del.Width = 58; del.Margin = new Thickness(4); del.Foreground = Brushes.OrangeRed;
                // The delete button is docked right before open is added, so open fills the rest
                // of the row.
                DockPanel row = new DockPanel(); DockPanel.SetDock(del, Dock.Right); row.Children.Add(del); row.Children.Add(open); target.Children.Add(row);
            }
        }
    }
}
