/*
 * The panel and provider client. The panel answers with the list of servers in an envelope: the
 * Base64 of the UTF-8 JSON with three characters put in after the fifth and two after the end.
 * Each server is a provider of the common player_api.php interface: its user_info checks the
 * account, its actions give categories, streams, series and film details and the short EPG, and
 * streams are read from BASE/live|movie|series/USER/PASS/ID.EXT.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LanleTra
{
    public sealed class Api : IDisposable
    {
        readonly string panelUrl;
        readonly HttpClient http = new HttpClient();
        string provider;
        Login login;

        public Api(string panelUrl) { this.panelUrl = panelUrl; }

        /// <summary>
        /// The connected stream account's user name, or null before Connect.
        /// </summary>
        public string User { get { return login == null ? null : login.User; } }
        /// <summary>
        /// The provider interface hands out no token, so the account service is given none.
        /// </summary>
        public string AccessToken { get { return null; } }

        public static string Encode(string text)
        {
            string noise = Guid.NewGuid().ToString("N");
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).Insert(5, noise.Substring(0, 3)) + noise.Substring(3, 2);
        }

        public static string Decode(string value)
        {
            value = (value ?? "").Trim();
            try { return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(value.Remove(value.Length - 2).Remove(5, 3))); }
            catch (Exception x) when (x is FormatException || x is ArgumentException) { throw new InvalidDataException(L.T("Panel yanıtı çözülemedi.")); }
        }

        /// <summary>
        /// Scheme, host, port and path prefix of a provider address, without the .php page, query
        /// or trailing slash; an address that is not http or https gives "".
        /// </summary>
        public static string BaseUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https")) return "";
            string path = uri.AbsolutePath;
            if (path.EndsWith(".php", StringComparison.OrdinalIgnoreCase)) path = path.Substring(0, path.LastIndexOf('/'));
            return uri.GetLeftPart(UriPartial.Authority) + path.TrimEnd('/');
        }

        public static List<Category> ParseCategories(object data)
        {
            return Json.Rows(data, "categories", "data").Select(row => new Category { Id = Json.Str(row, "category_id"), Name = Json.Str(row, "category_name") })
                .Where(x => x.Id.Length != 0).Select(x => string.IsNullOrWhiteSpace(x.Name) ? new Category { Id = x.Id, Name = L.T("Kategori ") + x.Id } : x).ToList();
        }

        /// <summary>
        /// Named categories come first in the provider's order; those only known from the items
        /// follow with the names they had.
        /// </summary>
        public static List<Category> MergeCategories(List<Category> names, List<Category> current)
        {
            var merged = new List<Category>();
            foreach (var category in names.Concat(current))
                if (!merged.Any(x => x.Id == category.Id)) merged.Add(category);
            return merged;
        }

        /// <summary>
        /// Episodes come as one flat list with a season on each row, as arrays of seasons, or as an
        /// object keyed by season; a row's own season wins, and episodes without a
        /// container_extension take the given extension.
        /// </summary>
        public static SeriesDetail ParseSeries(object data, string extension)
        {
            object root = Json.Expand(data);
            if (Json.Get(root, "episodes") == null && Json.Get(root, "data") != null) root = Json.Expand(Json.Get(root, "data"));
            var detail = new SeriesDetail { Plot = Json.Str(Json.Expand(Json.Get(root, "info")), "plot") };
            object episodes = Json.Expand(Json.Get(root, "episodes"));
            var groups = Json.Obj(episodes).Select(x => new { Season = x.Key, Rows = Json.Rows(x.Value) })
                .Concat(Json.Arr(episodes).Select((x, i) => x is Dictionary<string, object> ? new { Season = "1", Rows = (IEnumerable<object>)new[] { x } } : new { Season = (i + 1).ToString(), Rows = Json.Rows(x) }));
            foreach (var group in groups)
                foreach (object row in group.Rows)
                {
                    string id = Json.Str(row, "id");
                    int season, number;
                    if (id.Length == 0 || (!int.TryParse(Json.Str(row, "season"), out season) && !int.TryParse(group.Season, out season))) continue;
                    if (!detail.Seasons.ContainsKey(season)) detail.Seasons[season] = new List<Episode>();
                    if (!int.TryParse(Json.Str(row, "episode_num"), out number)) number = detail.Seasons[season].Count + 1;
                    string title = Json.Str(row, "title"), ext = Json.Str(row, "container_extension");
                    detail.Seasons[season].Add(new Episode { Id = id, Number = number, Title = string.IsNullOrWhiteSpace(title) ? L.T("Bölüm ") + number : title, Extension = ext.Length == 0 ? extension : ext });
                }
            foreach (var season in detail.Seasons.Values) season.Sort((a, b) => a.Number.CompareTo(b.Number));
            return detail;
        }

        public Task<List<Server>> Servers(CancellationToken ct) { return Servers(null, ct); }

        /// <summary>
        /// The panel's server list, asked for with the device id when one is given.
        /// </summary>
        public async Task<List<Server>> Servers(string mac, CancellationToken ct = default(CancellationToken))
        {
            string url = mac == null ? panelUrl : panelUrl + (panelUrl.Contains("?") ? "&" : "?") + "mac=" + Uri.EscapeDataString(mac);
            string body;
            using (var response = await http.GetAsync(url, ct))
            {
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException(L.T("Panel yanıt vermedi (HTTP ") + (int)response.StatusCode + ").");
                body = await response.Content.ReadAsStringAsync();
            }
            string text = Decode(body);
            object data;
            try { data = Json.New().DeserializeObject(text); }
            catch (ArgumentException) { throw new InvalidDataException(L.T("Panel yanıtı geçersiz.")); }
            var rows = Json.Get(data, "servers") as object[];
            if (rows == null) throw new InvalidDataException(L.T("Panel listesi geçersiz."));
            return rows.Select(row => new Server { Id = Json.Str(row, "id"), Name = Json.Str(row, "name"), Url = Json.Str(row, "url") }).ToList();
        }

        /// <summary>
        /// Checks the account on the server's provider and keeps it for the calls that follow;
        /// returns the expiry date, or "Sınırsız" when the account has none.
        /// </summary>
        public async Task<string> Connect(Server server, Login account, CancellationToken ct = default(CancellationToken))
        {
            string root = BaseUrl(server.Url);
            if (root.Length == 0) throw new InvalidOperationException(L.T("Sunucu adresi geçersiz."));
            object info = Json.Get(await Get(root, account, "", "login", ct), "user_info");
            if (Json.Str(info, "auth") != "1") throw new InvalidOperationException(L.T("Yayın kullanıcı adı veya şifresi kabul edilmedi."));
            string state = Json.Str(info, "status");
            if (!string.Equals(state, "Active", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(L.T("Yayın hesabı aktif değil: ") + state);
            provider = root; login = account;
            long expires;
            return long.TryParse(Json.Str(info, "exp_date"), out expires) && expires > 0
                ? DateTimeOffset.FromUnixTimeSeconds(expires).ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : L.T("Sınırsız");
        }

        /// <summary>
        /// Live channels, films or series with the categories their items name; "search" is all
        /// three together.
        /// </summary>
        public async Task<Catalog> LoadItems(string kind, CancellationToken ct = default(CancellationToken))
        {
            var catalog = new Catalog();
            if (kind == "search")
            {
                foreach (string part in new[] { "live", "vod", "series" }) catalog.Items.AddRange((await LoadItems(part, ct)).Items);
                catalog.Categories = await Categories(kind, ct);
                return catalog;
            }
            object data = Json.Expand(await Get(provider, login, kind == "live" ? "get_live_streams" : kind == "vod" ? "get_vod_streams" : "get_series", "catalog", ct));
            if (!(data is object[]) && !(data is Dictionary<string, object>)) throw new InvalidDataException(L.T("Sunucudan geçerli liste alınamadı."));
            foreach (object row in Json.Rows(data, "data"))
            {
                long added;
                long.TryParse(Json.Str(row, kind == "series" ? "last_modified" : "added"), out added);
                var media = new Media { Id = Json.Str(row, kind == "series" ? "series_id" : "stream_id"), Name = Json.Str(row, "name"), Kind = kind,
                    Image = Json.Str(row, kind == "series" ? "cover" : "stream_icon"), Category = Json.Str(row, "category_id"),
                    Extension = Json.Str(row, "container_extension"), Plot = Json.Str(row, "plot"), Rating = Json.Str(row, "rating"), Added = added };
                if (media.Id.Length != 0) catalog.Items.Add(media);
            }
            catalog.Categories = catalog.Items.Select(x => x.Category).Where(x => !string.IsNullOrEmpty(x)).Distinct().Select(x => new Category { Id = x, Name = L.T("Kategori ") + x }).ToList();
            Artwork.Prepare(catalog.Items, provider);
            return catalog;
        }

        public async Task<List<Category>> Categories(string kind, CancellationToken ct)
        {
            if (kind == "search")
                return new List<Category> { new Category { Id = "kind:live", Name = L.T("CANLI TV") }, new Category { Id = "kind:vod", Name = L.T("FİLMLER") }, new Category { Id = "kind:series", Name = L.T("DİZİLER") } };
            return ParseCategories(await Get(provider, login, "get_" + kind + "_categories", "catalog", ct));
        }

        public string Stream(Media media, string format)
        {
            string path = media.Kind == "live" ? "live" : media.Kind == "vod" ? "movie" : "series";
            return provider + "/" + path + "/" + Uri.EscapeDataString(login.User) + "/" + Uri.EscapeDataString(login.Password) + "/" + media.Id + "." + (media.Kind == "live" ? format : media.Extension);
        }

        public async Task<SeriesDetail> Series(Media media, CancellationToken ct = default(CancellationToken))
        {
            var detail = ParseSeries(await Get(provider, login, "get_series_info&series_id=" + Uri.EscapeDataString(media.Id), "catalog", ct), "mp4");
            if (string.IsNullOrWhiteSpace(detail.Plot)) detail.Plot = media.Plot;
            return detail;
        }

        /// <summary>
        /// Fills the film's plot, rating, extension and metadata in place and returns it.
        /// </summary>
        public async Task<Media> Detail(Media media, CancellationToken ct = default(CancellationToken))
        {
            object data = await Get(provider, login, "get_vod_info&vod_id=" + Uri.EscapeDataString(media.Id), "catalog", ct);
            object info = Json.Expand(Json.Get(data, "info")), movie = Json.Expand(Json.Get(data, "movie_data"));
            string plot = Json.Str(info, "plot"), rating = Json.Str(info, "rating"), extension = Json.Str(movie, "container_extension");
            if (plot.Length != 0) media.Plot = plot;
            if (rating.Length != 0) media.Rating = rating;
            if (extension.Length != 0) media.Extension = extension;
            MovieMetadata.Apply(media, info, provider);
            media.FeaturedDetailLoaded = true;
            return media;
        }

        /// <summary>
        /// The channel's current and next programme as text.
        /// </summary>
        public async Task<string> Epg(Media media, CancellationToken ct = default(CancellationToken))
        {
            object data = await Get(provider, login, "get_short_epg&stream_id=" + Uri.EscapeDataString(media.Id), "epg", ct);
            return Programme.Summary(Programme.Parse(data), DateTimeOffset.Now);
        }

        async Task<object> Get(string root, Login account, string action, string stage, CancellationToken ct)
        {
            string url = root + "/player_api.php?username=" + Uri.EscapeDataString(account.User) + "&password=" + Uri.EscapeDataString(account.Password) + (action.Length == 0 ? "" : "&action=" + action);
            using (var response = await http.GetAsync(url, ct))
            {
                ConnectionDiagnostics.Record(stage, (int)response.StatusCode);
                if (!response.IsSuccessStatusCode) throw new ProviderHttpException((int)response.StatusCode);
                string text = await response.Content.ReadAsStringAsync();
                try { return Json.New().DeserializeObject(text); }
                catch (ArgumentException) { throw new InvalidDataException(L.T("Sunucudan geçerli liste alınamadı.")); }
            }
        }

        public void Dispose() { http.Dispose(); }
    }
}
