/*
 * Builds the media detail window and handles logout, full refresh and loading the featured-movies
 * strip for the main controller. ShowDetail opens a non-modal dialog at once, then fills it with
 * series episodes, movie info or a channel's program guide depending on media.Kind. Closing the
 * dialog cancels the pending request. Logout clears session state and recreates the API client
 * before showing login again. RefreshAll and LoadFeaturedAsync capture a stamp and pass it to
 * Current, applying results only while it holds, so late responses after newer navigation are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace LanleTra
{
    public partial class MainController
    {
        private async Task ShowDetail(Media media)
        {
            var dlg = new Window();
            dlg.Owner = window;
            dlg.Title = media.Name;
            dlg.Width = 790;
            dlg.Height = 610;
            dlg.MinHeight = 430;
            dlg.MinWidth = 600;
            dlg.Background = new SolidColorBrush(Color.FromRgb(7, 21, 38));
            dlg.Foreground = Brushes.White;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Sharing the owner's resources lets the Ui helpers' styles resolve inside this
            // separate window.
            dlg.Resources = window.Resources;
            var panel = new StackPanel();
            panel.Margin = new Thickness(25);
            var scroll = new ScrollViewer();
            scroll.Content = panel;
            scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            dlg.Content = scroll;
            var back = Ui.Button(L.T("← Geri"), () => dlg.Close());
            back.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(back);
            panel.Children.Add(Ui.Text(media.Name, 28, Ui.Gold));
            var actions = new WrapPanel(); panel.Children.Add(actions);
            // The click action here is empty; the real handler is attached below because it must
            // refer to fav itself to relabel it after ToggleFavorite changes the stored favorites.
            var fav = Ui.Button(store.Value.Favorites.Contains(FavoriteKey(media)) ? L.T("★ Favoriden çıkar") : L.T("☆ Favoriye ekle"), () => { });
            fav.Click += (a, b) => { ToggleFavorite(media); fav.Content = store.Value.Favorites.Contains(FavoriteKey(media)) ? L.T("★ Favoriden çıkar") : L.T("☆ Favoriye ekle"); };
            actions.Children.Add(fav);
            var info = Ui.Text(L.T("Bilgiler yükleniyor…"), 16); panel.Children.Add(info);
            var cts = new CancellationTokenSource();
            // Cancelling on close stops whichever api call is still pending.
            dlg.Closed += (a, b) => cts.Cancel();
            // Show rather than ShowDialog, so this method keeps running and loads content while
            // the window is open.
            dlg.Show();
            // Series get no play button at this level; their episodes are played one by one below.
            // Index 0 puts it before the favorite button.
            if (media.Kind != "series") actions.Children.Insert(0, Ui.Button(L.T("▶ Şimdi izle"), () => Play(media, null)));
            try
            {
                if (media.Kind == "series")
                {
                    SeriesDetail detail = await api.Series(media, cts.Token);
                    // The user may have closed the dialog during the await; its controls are then
                    // left untouched.
                    if (!dlg.IsVisible) return;
                    info.Text = detail.Plot;
                    panel.Children.Add(Ui.Text(L.T("Sezon"), 17, Ui.Cyan));
                    var season = new ComboBox();
                    // Season keys become Category items whose Id holds the number as text, e.g.
                    // key 2 gives Id "2" and Name "2. Sezon". The handler parses the Id back into
                    // the key.
                    season.ItemsSource = detail.Seasons.Keys.Select(x => new Category { Id = x.ToString(), Name = x + L.T(". Sezon") }).ToList();
                    panel.Children.Add(season);
                    var episodes = new StackPanel(); panel.Children.Add(episodes);
                    season.SelectionChanged += (a, b) => {
                        episodes.Children.Clear();
                        if (season.SelectedItem != null && detail.Seasons.ContainsKey(int.Parse(((Category)season.SelectedItem).Id)))
                        foreach (Episode item in detail.Seasons[int.Parse(((Category)season.SelectedItem).Id)])
                            episodes.Children.Add(Ui.Button(item.Number + ". " + item.Title, () => Play(media, item)));
                    };
                    // Setting SelectedIndex to 0 fires SelectionChanged, which fills in the first
                    // season's episodes. With no seasons the combo stays empty and the message
                    // replaces the plot.
                    if (detail.Seasons.Count == 0) info.Text = L.T("Bu dizi için bölüm bulunamadı.");
                    else season.SelectedIndex = 0;
                }
                else if (media.Kind == "vod")
                {
                    // The return value is unused; the text below is built from media.Rating and
                    // media.Plot.
                    await api.Detail(media, cts.Token);
                    if (!dlg.IsVisible) return;
                    // Example: Rating "7.5" and an empty Plot give "Puan: 7.5", a blank line, then
                    // the not-found message.
                    info.Text = (string.IsNullOrEmpty(media.Rating) ? "" : L.T("Puan: ") + media.Rating + "\n\n") + (string.IsNullOrEmpty(media.Plot) ? L.T("Film bilgisi bulunamadı.") : media.Plot);
                }
                else
                {
                    // Any kind other than series or vod is treated as a live channel.
                    string epg = await api.Epg(media, cts.Token);
                    if (dlg.IsVisible) info.Text = string.IsNullOrEmpty(epg) ? L.T("Bu kanal için yayın akışı bulunamadı.") : epg;
                }
            }
            catch (Exception)
            {
                // Failures, including cancellation, end here; text is written only while the
                // dialog is still visible.
                if (dlg.IsVisible) info.Text = media.Kind == "series" ? L.T("Bölümler yüklenemedi. Kapatıp tekrar deneyin.") : L.T("Ayrıntılar alınamadı. Şimdi izle ile yayını açabilirsiniz.");
            }
        }

        private async Task Logout()
        {
            Navigate();
            store.Value.Selected = null; store.Value.SelectedLogin = null; connected = false; selected = null; expiry = ""; shown.Clear(); filtered.Clear();
            // The old client is disposed and a fresh one is built for panelUrl, so nothing from
            // the session carries over.
            api.Dispose(); api = new Api(panelUrl); ResetCatalogs();
            // A failed save is reported, but logout still continues to the login screen.
            try { store.Save(); }
            catch { Ui.Error(window, L.T("Oturum kapatıldı; hatırlanan giriş kaydı diske yazılamadı.")); }
            await ShowLogin(true);
        }
        private async Task RefreshAll()
        {
            int refreshId = generation;
            SetStatus(L.T("Panel ve listeler yenileniyor…"));
            try
            {
                List<Server> servers = await FetchServers(navigation.Token);
                if (!Current(refreshId)) return;
                if (connected)
                {
                    // The selected server is swapped for the fresh object with the same Key. If
                    // none matches, the old object is kept.
                    Server match = servers.FirstOrDefault(x => x.Key == selected.Key);
                    if (match != null) selected = match;
                }
                ResetCatalogs(); ShowHome();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (Current(refreshId)) SetStatus(Ui.ErrorMessage(ex)); }
        }
        /// <summary>
        /// async void lets this serve as a fire-and-forget UI callback; ShowDetail catches its own
        /// load errors.
        /// </summary>
        private async void OpenDetail(Media media)
        {
            await ShowDetail(media);
        }
        private async void LoadFeaturedAsync(FeaturedMovies hero, int stamp, CancellationToken token)
        {
            try
            {
                Catalog vod = await GetCatalog("vod", token);
                // Both the stamp and the token are checked, since either can go stale while the
                // catalog loads.
                if (Current(stamp) && !token.IsCancellationRequested) hero.SetMovies(vod.Recent(6));
            }
            catch (OperationCanceledException) { }
            catch
            {
                // The error text is shown only if this load is still the current one.
                if (Current(stamp) && !token.IsCancellationRequested)
                    hero.Empty(L.T("Film vitrini yüklenemedi. Yenile ile tekrar deneyin."));
            }
        }
    }
}
