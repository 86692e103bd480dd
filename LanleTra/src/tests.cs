/*
 * Runs a self-test of the panel envelope codec, provider URL and JSON parsing, and the encrypted
 * profile store with its watch history. Optional arguments add a live panel integration pass
 * (args[2]) and a native VLC playback pass on a media file (args[3]). Every assertion goes through
 * Check, which throws on the first failure and rewrites the report after each pass, so a crash
 * still leaves the passed steps on disk. Run writes a final PASS or FAIL line and returns 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace LanleTra
{
    public static class Tests
    {
        /// <summary>
        /// Holds the report path so Check can rewrite the file without taking it as a parameter;
        /// Run sets it before the first Check.
        /// </summary>
        static string currentReport;
        public static int Run(string[] args)
        {
            // With fewer than two arguments the report goes to self-test.txt, relative to the
            // working directory.
            var report = args.Length > 1 ? args[1] : "self-test.txt";
            currentReport = report;
            var lines = new List<string>();
            try
            {
                // Mixes multi-byte UTF-8 letters, a bullet, '&' and '+', so the round trip covers
                // characters that base64 and URL handling treat specially.
                var apiText = "{\"name\":\"Global • Türkçe İı Şş & +\"}";
                Check(Api.Decode(Api.Encode(apiText)) == apiText, "Panel codec Unicode", lines);
                string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(apiText));
                // Plain base64 with three extra characters injected at index 5 and two appended
                // must still decode to the original text.
                Check(Api.Decode(base64.Insert(5, "XYZ") + "fd") == apiText, "Panel randomized envelope", lines);
                bool invalidRejected = false;
                // Any exception counts as a rejection; if Decode returns normally the flag stays
                // false and Check throws.
                try { Api.Decode("xx?"); } catch { invalidRejected = true; }
                Check(invalidRejected, "Invalid panel envelope rejected", lines);
                // The expected base keeps scheme, host, port 8443 and the /base prefix, and drops
                // get.php and the query.
                Check(Api.BaseUrl("https://example.com:8443/base/get.php?username=u&password=p/") == "https://example.com:8443/base", "Provider base URL preserves port and prefix", lines);
                // Categories arrive as an object keyed by "4" instead of an array, and exactly one
                // category must come out.
                var categories = Api.ParseCategories(Json.New().DeserializeObject("{\"categories\":{\"4\":{\"category_id\":\"15\",\"category_name\":\"Canlı kanallar\"}}}"));
                Check(categories.Single().Name == "Canlı kanallar", "Object-form category response", lines);
                var flatSeries = Api.ParseSeries(Json.New().DeserializeObject("{\"data\":{\"episodes\":[{\"id\":\"11\",\"season\":1,\"episode_num\":1},{\"id\":\"21\",\"season\":2,\"episode_num\":1}]}}"), "");
                Check(flatSeries.Seasons.Count == 2, "Flat episodes grouped into seasons", lines);
                // Inner arrays carry no season field, so the second array must land under season
                // key 2.
                var nestedSeries = Api.ParseSeries(Json.New().DeserializeObject("{\"episodes\":[[{\"id\":\"11\",\"episode_num\":1}],[{\"id\":\"21\",\"episode_num\":1}]]}"), "");
                Check(nestedSeries.Seasons[2][0].Id == "21", "Nested episode arrays preserve separate seasons", lines);
                // The test profile lives in a profile-test folder beside the report file and is
                // reused on later runs.
                string root = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(report))!, "profile-test");
                var first = new Store(root);
                string originalMac = first.Value.Mac;
                first.Value.Logins["server"] = new Login { User = "unicode-user-ş", Password = "p&ss/+ş" };
                first.Value.Favorites.Add("provider|series:42");
                // Four entries go under one account key: two movies, one series episode and one
                // live channel with zero position and duration.
                WatchHistoryStore.Save(first.Value, "account:demo", new Media { Id = "movie-101", Name = "Test Film", Kind = "vod", Extension = "mp4" }, 125000, 5400000);
                WatchHistoryStore.Save(first.Value, "account:demo", new Media { Id = "movie-102", Name = "Second Film", Kind = "vod", Extension = "mkv" }, 25000, 3600000);
                WatchHistoryStore.Save(first.Value, "account:demo", new Media { Id = "episode-201", Name = "Episode 1", ParentId = "series-20", ParentName = "Test Series", Kind = "series", Extension = "mp4" }, 300000, 2400000);
                WatchHistoryStore.Save(first.Value, "account:demo", new Media { Id = "channel-301", Name = "Test Channel", Kind = "live", Extension = "ts" }, 0, 0);
                first.Save();
                // Reads the file directly and unprotects it with DPAPI for the current user,
                // bypassing Store, to confirm the on-disk form is protected UTF-8 JSON.
                var raw = ProtectedData.Unprotect(File.ReadAllBytes(first.FilePath), null, DataProtectionScope.CurrentUser);
                var plain = Json.New().Deserialize<Profile>(Encoding.UTF8.GetString(raw));
                Check(plain.Mac == originalMac, "Profile JSON serialization", lines);
                var historyItems = WatchHistoryStore.Items(plain, "account:demo");
                Check(historyItems.Count == 4 && historyItems.Any(x => x.Id == "movie-101" && x.Position == 125000) && historyItems.Any(x => x.Id == "episode-201" && x.ParentName == "Test Series") && historyItems.Any(x => x.Id == "channel-301"), "All recent movies, series episodes, and channels are recorded", lines);
                // The later save (Second Film, 25000) must be the one kept as the account's movie.
                Check(plain.WatchHistory["account:demo"].Movie.Name == "Second Film" && plain.WatchHistory["account:demo"].Movie.Position == 25000, "Latest movie retains its resume position", lines);
                // A second Store on the same root has to load everything from disk, proving
                // persistence beyond the first instance.
                var reopened = new Store(root);
                Check(reopened.Value.Mac == originalMac && reopened.Value.Logins["server"].Password == "p&ss/+ş" && reopened.Value.Favorites.Contains("provider|series:42") && WatchHistoryStore.Items(reopened.Value, "account:demo").Count == 4 && WatchHistoryStore.Items(reopened.Value, "account:demo").Any(x => x.Id == "movie-101" && x.Position == 125000), "Encrypted profile round trip includes full watch history", lines);
                Check(WatchHistoryStore.Items(reopened.Value, "account:other").Count == 0, "Watch history stays separated by account", lines);
                // Reading the protected bytes as UTF-8 and searching for "p&ss" shows that the
                // password is not stored as readable text.
                var encryptedText = Encoding.UTF8.GetString(File.ReadAllBytes(first.FilePath));
                Check(!encryptedText.Contains("p&ss"), "Credentials absent from plaintext profile", lines);
                // Blocking with GetAwaiter().GetResult() rethrows the original exception rather
                // than an AggregateException, so the FAIL line names the real type.
                if (args.Length > 2) Integration(args[2], lines).GetAwaiter().GetResult();
                if (args.Length > 3)
                {
                    using var engine = new VlcEngine(IntPtr.Zero, true);
                    engine.Play(new Uri(Path.GetFullPath(args[3])).AbsoluteUri);
                    // Polls every 150 ms for up to 12 seconds until the clock passes 1200 ms;
                    // state 7 aborts the run immediately.
                    var deadline = DateTime.UtcNow.AddSeconds(12);
                    while (DateTime.UtcNow < deadline && engine.Time < 1200)
                    {
                        System.Threading.Thread.Sleep(150);
                        if (engine.State == 7) throw new Exception("Native playback failed");
                    }
                    // The 1000 ms threshold sits below the 1200 ms loop target, so a timeout at
                    // 1000 to 1199 ms still passes.
                    Check(engine.Time >= 1000, "Native VLC media decoded and playback clock advanced", lines);
                    Check(engine.VideoSize() != "0x0", "Native video dimensions detected: " + engine.VideoSize(), lines);
                    Check(engine.Seekable, "Media seek supported", lines);
                    // After seeking to 4000 ms and waiting 600 ms, the clock must reach at least
                    // 3900, allowing 100 ms of slack.
                    engine.Seek(4000); System.Threading.Thread.Sleep(600);
                    Check(engine.Time >= 3900, "Native seek works", lines);
                }
                lines.Add("PASS");
                File.WriteAllLines(report, lines);
                return 0;
            }
            catch (Exception x)
            {
                // For a failed Check the message is the check's label, so the report names the
                // failing step.
                lines.Add("FAIL: " + x.GetType().Name + ": " + x.Message);
                File.WriteAllLines(report, lines);
                return 1;
            }
        }
        /// <summary>
        /// Throws with the label on failure; on success it appends the label and rewrites the whole
        /// report.
        /// </summary>
        static void Check(bool ok, string label, List<string> lines)
        {
            if (!ok) throw new Exception(label);
            lines.Add("PASS " + label);
            File.WriteAllLines(currentReport, lines);
        }
        /// <summary>
        /// Expects a panel serving fixed test data: one server named Global Test, at least two
        /// items per catalog, and the exact plot and program text checked below.
        /// </summary>
        static async Task Integration(string panel, List<string> lines)
        {
            using var api = new Api(panel);
            var servers = await api.Servers("02:11:22:33:44:55");
            Check(servers.Count == 1 && servers[0].Name == "Global Test", "Panel server list", lines);
            await api.Connect(servers[0], new Login { User = "demo", Password = "test&+/ş" });
            // Reached only if Connect did not throw, so the check records a successful login.
            Check(true, "Provider account authentication", lines);
            foreach (var type in new[] { "live", "vod", "series" })
            {
                var catalog = await api.LoadItems(type);
                Check(catalog.Items.Count >= 2 && catalog.Categories.Count >= 1, type + " catalog parsed", lines);
                // "test&+/ş" percent-encodes to test%26%2B%2F%C5%9F ('&' to %26, '+' to %2B, '/'
                // to %2F, 'ş' to UTF-8 C5 9F), and the stream URL must contain it.
                Check(api.Stream(catalog.Items[0], "ts").Contains("test%26%2B%2F%C5%9F"), type + " playback credentials escaped", lines);
                if (type == "series")
                {
                    var series = await api.Series(catalog.Items[0]);
                    // Both seasons must parse, and the first episode of season 1 must be numbered
                    // 1.
                    Check(series.Seasons.Count == 2 && series.Seasons[1][0].Number == 1, "Series seasons and episodes", lines);
                }
                if (type == "vod")
                {
                    var movie = await api.Detail(catalog.Items[0]);
                    Check(movie.Plot == "Test açıklaması" && movie.Extension == "mp4", "Movie details", lines);
                }
                if (type == "live")
                {
                    var epg = await api.Epg(catalog.Items[0]);
                    Check(epg.Contains("Test yayın"), "Program guide decoded", lines);
                }
            }
        }
    }
}
