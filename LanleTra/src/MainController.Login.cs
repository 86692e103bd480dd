/*
 * Builds the sign-in page: a form for user name and password, a list of saved accounts and a
 * connect routine that tries each panel server in turn until one accepts the credentials.
 * ShowLogin draws the page first, then picks a saved login to prefill, wires the buttons and keys
 * to one shared connect closure, and only then loads the server list. Every trigger of connect
 * waits until that load has finished. A navigation stamp taken at the start is checked after each
 * await, so a page the user has left never touches its controls or the active connection.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;

namespace LanleTra
{
    public partial class MainController
    {
        /// <summary>
        /// When force is true, the stored server selection does not arm an automatic connect, and
        /// the final auto-connect is skipped, but the fields are still prefilled.
        /// </summary>
        private async Task ShowLogin(bool force)
        {
            headerLanguage.Visibility = Visibility.Visible;
            // The stamp identifies this page visit, and Current(stamp) tells later code whether it
            // is still showing; the token is passed to every network call made here.
            int stamp = Navigate();
            var token = navigation.Token;

            var form = new StackPanel();
            form.Children.Add(Ui.Text(L.T("LANLETRA'ye hoş geldiniz"), 29, Ui.Gold));
            form.Children.Add(Ui.Text(L.T("Kullanıcı adınızı ve şifrenizi girin; sunucunuz otomatik bulunur."), 16, Ui.Cyan));
            var user = new TextBox { Name = "LoginUser" };
            var password = new PasswordBox { Name = "LoginPassword" };
            form.Children.Add(Ui.Text(L.T("Yayın kullanıcı adı"), 14, null));
            form.Children.Add(user);
            form.Children.Add(Ui.Text(L.T("Yayın şifresi"), 14, null));
            form.Children.Add(password);
            var remember = new CheckBox
            {
                Name = "RememberLogin",
                Content = L.T("Bu bilgisayarda hatırla"),
                IsChecked = true,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 3, 0, 12)
            };
            form.Children.Add(remember);
            var add = new Button
            {
                Content = L.T("+ KULLANICI EKLE"),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            form.Children.Add(add);
            form.Children.Add(Ui.Text(L.T("Bilgileri girdikten sonra BAĞLAN düğmesine basın."), 13, Ui.Cyan));
            // This text block is also the page's status line: it shows loading text until the
            // server list arrives, then errors and progress.
            var error = Ui.Text(L.T("Sunucular yükleniyor…"), 14, Ui.Cyan);
            form.Children.Add(error);
            // Stays disabled until the server request ends, and after that only if at least one
            // server is known.
            var submit = new Button
            {
                Content = L.T("BAĞLAN"),
                FontSize = 18,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                IsEnabled = false
            };
            form.Children.Add(submit);

            var card = Ui.Card(form);
            card.Width = 500;
            card.Margin = new Thickness(10);
            card.VerticalAlignment = VerticalAlignment.Top;
            var layout = new WrapPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            layout.Children.Add(card);

            var side = new StackPanel
            {
                Width = 500,
                Margin = new Thickness(10),
                VerticalAlignment = VerticalAlignment.Top
            };
            var savedCard = new StackPanel();
            savedCard.Children.Add(Ui.Text(L.T("Kayıtlı kullanıcılar"), 22, Ui.Cyan));
            savedCard.Children.Add(Ui.Text(L.T("Hesabını seçerek bağlantı kur."), 14, null));
            var savedItems = new StackPanel();
            savedCard.Children.Add(savedItems);
            side.Children.Add(Ui.Card(savedCard));
            var contact = ContactPanel();
            contact.Margin = new Thickness(0, 10, 0, 0);
            side.Children.Add(contact);
            layout.Children.Add(side);

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = layout
            };
            page.Children.Add(scroll);
            Footer();

            // ready turns true only after the server request finishes; working stops a second
            // connect while one is running; serverList starts as the stored list and is replaced
            // by the fetched one.
            bool ready = false, working = false;
            List<Server> serverList = store.Value.Servers;
            // Declared as null first so the pick closure can refer to it before it is assigned;
            // pick checks for null.
            Func<Task> connect = null;
            Login initial = null;
            bool autoConnect = false;
            // Prefill is chosen in this order: the stored selected login by key or by
            // IsSelectedAccount, then a login tied to the selected server, then any usable login.
            // Only the first two can arm auto-connect.
            if (!string.IsNullOrEmpty(store.Value.SelectedLogin))
            {
                store.Value.Logins.TryGetValue(store.Value.SelectedLogin, out initial);
                if (initial == null) initial = store.Value.Logins.Values.FirstOrDefault(IsSelectedAccount);
                autoConnect = initial != null;
            }
            if (initial == null && !string.IsNullOrEmpty(store.Value.Selected))
            {
                initial = store.Value.Logins.Values.FirstOrDefault(UsesSelectedServer);
                if (initial == null) store.Value.Logins.TryGetValue(store.Value.Selected, out initial);
                // Only when not forced does a server-based match become the selected login and arm
                // auto-connect.
                if (initial != null && !force)
                {
                    store.Value.SelectedLogin = AccountKey(initial.User);
                    autoConnect = true;
                }
            }
            if (initial == null) initial = store.Value.Logins.Values.FirstOrDefault(IsUsableLogin);
            if (initial != null)
            {
                user.Text = initial.User;
                password.Password = initial.Password;
            }

            // Clicking a saved account fills the fields and connects at once if servers are
            // loaded; before that it only fills them.
            Action<Login> pick = account =>
            {
                user.Text = account.User;
                password.Password = account.Password;
                if (ready && connect != null) connect();
            };
            FillSavedUsers(savedItems, pick);

            connect = async () =>
            {
                // Does nothing if there are no servers, an attempt is running or the page has been
                // left.
                if (serverList.Count == 0 || working || !Current(stamp)) return;
                if (string.IsNullOrWhiteSpace(user.Text) || string.IsNullOrEmpty(password.Password))
                {
                    error.Text = L.T("Kullanıcı adı ve şifreyi doldurun.");
                    return;
                }
                working = true;
                submit.IsEnabled = user.IsEnabled = password.IsEnabled = remember.IsEnabled = false;
                error.Text = L.T("Sunucunuz aranıyor…");
                var login = new Login { User = user.Text.Trim(), Password = password.Password };
                var known = FindSavedLogin(login.User);
                // Tries the server saved with this user first, otherwise the store's selected
                // server.
                string preferred = known != null ? known.ServerKey : store.Value.Selected;
                Api found = null;
                Server server = null;
                string expires = null;
                Exception failure = null;
                try
                {
                    try
                    {
                        // The 0/1 key moves the preferred server to the front and keeps the rest
                        // in their order, since OrderBy is stable: servers A, B, C with B
                        // preferred are tried as B, A, C.
                        foreach (var candidate in serverList.OrderBy(x => x.Key == preferred ? 0 : 1))
                        {
                            // Each candidate gets its own Api. A failed probe is disposed and its
                            // error kept, so if all of them fail, the last server's error is
                            // shown.
                            var probe = new Api(panelUrl);
                            try
                            {
                                expires = await probe.Connect(candidate, login, token);
                                found = probe;
                                server = candidate;
                                break;
                            }
                            catch (Exception probeError)
                            {
                                probe.Dispose();
                                failure = probeError;
                            }
                        }
                        if (found == null)
                            throw failure ?? new InvalidOperationException(L.T("Panelde kullanılabilir sunucu bulunamadı."));
                        // If the user navigated away during probing, the working connection is
                        // dropped without changing any shared state.
                        if (!Current(stamp))
                        {
                            found.Dispose();
                            return;
                        }
                        // The login is saved with the winning server's key before the old api is
                        // disposed and replaced, so ShowHome runs with the new connection, server
                        // and expiry in place.
                        SaveLogin(login, server.Key, remember.IsChecked == true);
                        FillSavedUsers(savedItems, pick);
                        api.Dispose();
                        api = found;
                        selected = server;
                        expiry = expires;
                        connected = true;
                        ResetCatalogs();
                        ShowHome();
                    }
                    catch (Exception connectError)
                    {
                        // found is set here only when a step after a successful probe threw, so
                        // that connection is released instead of leaked.
                        if (found != null) found.Dispose();
                        if (Current(stamp)) error.Text = Ui.ErrorMessage(connectError);
                    }
                }
                finally
                {
                    // Runs on every path, including the early return, so a later attempt is never
                    // blocked; the controls come back only if the page is still current.
                    working = false;
                    if (Current(stamp))
                        submit.IsEnabled = user.IsEnabled = password.IsEnabled = remember.IsEnabled = true;
                }
            };

            // Saves the credentials without a server key and without connecting, and turns
            // remember on so the entry is stored.
            add.Click += (s, e) =>
            {
                if (!ready)
                {
                    error.Text = L.T("Sunucular yükleniyor…");
                    return;
                }
                if (string.IsNullOrWhiteSpace(user.Text) || string.IsNullOrEmpty(password.Password))
                {
                    error.Text = L.T("Kullanıcı adı ve şifreyi doldurun.");
                    return;
                }
                try
                {
                    remember.IsChecked = true;
                    SaveLogin(new Login { User = user.Text.Trim(), Password = password.Password }, null, true);
                    FillSavedUsers(savedItems, pick);
                    error.Text = L.T("Kullanıcı kaydedildi. Giriş için BAĞLAN'a basın.");
                }
                catch (Exception saveError)
                {
                    error.Text = Ui.ErrorMessage(saveError);
                }
            };
            submit.Click += async (s, e) => await connect();
            // Enter connects only while submit is enabled, so not before servers load or during an
            // attempt.
            password.KeyDown += async (s, e) =>
            {
                if (e.Key == Key.Return && submit.IsEnabled) await connect();
            };

            // Set when the fetch fails and stored servers are used instead; their warning message
            // is then kept rather than cleared below.
            bool cached = false;
            try
            {
                serverList = await FetchServers(token);
            }
            catch (Exception ex)
            {
                if (!Current(stamp)) return;
                serverList = store.Value.Servers;
                cached = true;
                error.Text = serverList.Count > 0
                    ? L.T("Panel yanıt vermedi; son kaydedilen sunucular kullanılıyor.")
                    : Ui.ErrorMessage(ex);
            }
            if (!Current(stamp)) return;
            submit.IsEnabled = serverList.Count > 0;
            ready = true;
            // After a successful fetch the status line is cleared, or it reports that the panel
            // listed no servers.
            if (!cached)
                error.Text = serverList.Count == 0 ? L.T("Panelde kullanılabilir sunucu bulunamadı.") : "";
            // Auto-connect runs only now, after ready is set and the server list is final.
            if (!force && autoConnect) await connect();
        }

        /// <summary>
        /// Search and RefreshSearch differ only in the flag passed to Browse.
        /// </summary>
        private async void Search()
        {
            await Browse("search", false, null);
        }

        private async void RefreshSearch()
        {
            await Browse("search", true, null);
        }

        /// <summary>
        /// As async void, any exception not caught here would escape to the UI thread. Cancellation
        /// is ignored, and other failures are reported only while the page that started the refresh
        /// is still current.
        /// </summary>
        private async void RefreshLive(int stamp, System.Threading.CancellationToken token)
        {
            try
            {
                await GetCatalog("live", token, null);
            }
            catch (OperationCanceledException) { }
            catch { if (Current(stamp)) SetStatus(L.T("Canlı kanal listesi yenilenemedi. Yenile düğmesiyle tekrar deneyin.")); }
        }
    }
}
