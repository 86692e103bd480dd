/*
 * xUnit tests that build small inputs in memory, call the LanleTra program's static parsing,
 * matching and formatting helpers, and assert exact strings, orders and counts. Every test builds
 * its own objects, so no test depends on another or on call order. The two local helpers feed the
 * others: one parses a JSON string through the program's own reader, and one base64-encodes UTF-8
 * text to match the encoded titles the guide parser expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using LanleTra;
using Xunit;

public class Rules
{
    /// <summary>
    /// Goes through the program's own JSON reader, so the tests see the same dictionaries and lists
    /// the production parsers receive.
    /// </summary>
    static object Parse(string json) { return Json.New().DeserializeObject(json); }
    static string Base64(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }

    [Fact]
    public void ProgrammeGuideIsSortedAndSummarised()
    {
        // Turns an hour and minute on one fixed UTC day into Unix seconds, so the guide rows can
        // be ordered by plain clock times.
        Func<int, int, long> at = (h, m) => new DateTimeOffset(2026, 1, 1, h, m, 0, TimeSpan.Zero).ToUnixTimeSeconds();
        // Timestamps go in as strings, the way a provider's guide listing sends them.
        Func<string, long, long, object> row = (title, start, stop) => new Dictionary<string, object> { { "title", title }, { "start_timestamp", start.ToString() }, { "stop_timestamp", stop.ToString() } };
        // Rows are deliberately out of order; the first start is in milliseconds rather than
        // seconds, and the last row has a blank title that is not base64.
        var guide = Programme.Parse(new Dictionary<string, object> { { "epg_listings", new[] {
            row(Base64("Gece filmi"), at(21, 0) * 1000, at(23, 0)), row(Base64("Haberler"), at(20, 0), at(21, 0)),
            row(Base64("Ara yayın"), at(20, 30), at(20, 45)), row("   ", at(19, 0), at(20, 0)) } } });
        // Expects three entries sorted by start time with decoded titles; the whitespace-only
        // title row does not appear.
        Assert.Equal(new[] { "Haberler", "Ara yayın", "Gece filmi" }, guide.Select(x => x.Title));
        // At 20:15 Haberler is on air; Ara yayın starts inside Haberler's slot, yet the expected
        // next line names Gece filmi.
        var lines = Programme.Summary(guide, new DateTimeOffset(2026, 1, 1, 20, 15, 0, TimeSpan.Zero)).Split('\n');
        Assert.Equal(2, lines.Length);
        Assert.True(lines[0].StartsWith("Şimdi: ") && lines[0].EndsWith("  Haberler"), lines[0]);
        Assert.True(lines[1].StartsWith("Sonra: ") && lines[1].EndsWith("  Gece filmi"), lines[1]);
        // A plain-text title with a non-numeric start still yields an entry, and the summary falls
        // back to a single "Program:" line.
        Assert.Equal("Program: Düz metin", Programme.Summary(Programme.Parse(Parse("[{\"title\":\"Düz metin\",\"start\":\"sonra\"}]")), DateTimeOffset.Now));
        Assert.Equal("Program bilgisi yok", Programme.Summary(new List<Programme>(), DateTimeOffset.Now));
    }

    [Fact]
    public void QuickChannelsMatchWholeWordsAndPickLiveItems()
    {
        // Matching works across languages and case: the Turkish "Spor" counts for the sports
        // group.
        Assert.True(QuickChannels.Matches("Spor TV", "sports"));
        Assert.True(QuickChannels.Matches("EUROSPORT2 HD", "sports"));
        // "Transport" must not match, even though "sport" appears inside it, while "EUROSPORT2"
        // above does match.
        Assert.False(QuickChannels.Matches("Transport", "sports"));
        Assert.True(QuickChannels.Matches("ÇOCUK KANALI", "kids"));
        Assert.False(QuickChannels.Matches("Spor TV", "music"));
        // Kanal A matches only through its category name, beIN SPORTS 1 only through its own name,
        // Haber through neither, and the vod item is excluded by kind.
        var catalog = new Catalog
        {
            Categories = { new Category { Id = "5", Name = "Spor Kanalları" }, new Category { Id = "9", Name = "Ulusal" } },
            Items = { new Media { Name = "Kanal A", Kind = "live", Category = "5" }, new Media { Name = "beIN SPORTS 1", Kind = "live", Category = "9" },
                new Media { Name = "Haber", Kind = "live", Category = "9" }, new Media { Name = "Spor filmi", Kind = "vod", Category = "5" } }
        };
        // Expected result keeps catalog order and holds only live items.
        Assert.Equal(new[] { "Kanal A", "beIN SPORTS 1" }, QuickChannels.Select(catalog, "sports").Select(x => x.Name));
    }

    [Fact]
    public void ArtworkResolvesAddressesAndSharesChannelLogos()
    {
        // A leading slash resolves against the host root and drops the base path "/base".
        Assert.Equal("http://p.test/img/a.png", Artwork.Resolve("/img/a.png", "http://p.test/base"));
        Assert.Equal("http://p.test/base/img/a.png", Artwork.Resolve("img/a.png", "http://p.test/base/"));
        // Surrounding spaces are trimmed and the HTML-escaped "&amp;" becomes a plain ampersand.
        Assert.Equal("https://cdn.test/a.png?x=1&y=2", Artwork.Resolve(" https://cdn.test/a.png?x=1&amp;y=2 ", null));
        // Addresses carrying credentials, and non-http schemes on the next line, resolve to an
        // empty string.
        Assert.Equal("", Artwork.Resolve("http://user:pw@cdn.test/a.png", null));
        Assert.Equal("", Artwork.Resolve("ftp://cdn.test/a.png", null));
        // Keys are upper-cased with quality tags such as [HD] and FHD removed; a "tr |" prefix
        // becomes "TR:" and "hevc" is dropped.
        Assert.Equal("TRT 1", Artwork.ChannelKey("trt 1 [HD] FHD"));
        Assert.Equal("TR:TRT 1", Artwork.ChannelKey("tr | trt 1 hevc"));
        // The first two live items share the key "TRT 1", TRT 2 has no image, and the vod item
        // only has a relative backdrop.
        var items = new List<Media> { new Media { Kind = "live", Name = "TRT 1 HD", Image = "/a.png" }, new Media { Kind = "live", Name = "trt 1", Image = "http://cdn.test/b.png" },
            new Media { Kind = "live", Name = "TRT 2", Image = "" }, new Media { Kind = "vod", Name = "Film", Backdrop = "/back.jpg" } };
        // After preparation, each channel lists the other same-key channel's resolved logo as an
        // alternative, and relative paths are resolved against the given base.
        Artwork.Prepare(items, "http://p.test");
        Assert.Equal(new[] { "http://cdn.test/b.png" }, items[0].ImageAlternatives);
        Assert.Equal(new[] { "http://p.test/a.png" }, items[1].ImageAlternatives);
        Assert.Empty(items[2].ImageAlternatives);
        Assert.Equal("http://p.test/back.jpg", items[3].Backdrop);
    }

    [Fact]
    public void MovieMetadataReadsTrailersAndDetails()
    {
        // A bare 11-character id, a youtu.be link and an embed link all normalise to this watch
        // address; a shorter id is rejected.
        string watch = "https://www.youtube.com/watch?v=abcdefghijk";
        Assert.Equal(watch, MovieMetadata.TrailerUrl("abcdefghijk"));
        Assert.Equal(watch, MovieMetadata.TrailerUrl("https://youtu.be/abcdefghijk"));
        Assert.Equal(watch, MovieMetadata.TrailerUrl("https://www.youtube.com/embed/abcdefghijk"));
        Assert.Equal("", MovieMetadata.TrailerUrl("https://www.youtube.com/watch?v=short"));
        // Direct video files pass through unchanged, while other web pages give an empty string.
        Assert.Equal("https://cdn.test/t.mp4", MovieMetadata.TrailerUrl("https://cdn.test/t.mp4"));
        Assert.Equal("", MovieMetadata.TrailerUrl("https://cdn.test/page.html"));
        var media = new Media();
        // The empty first backdrop in the array is skipped, and the year is pulled out of free
        // text before a full date.
        MovieMetadata.Apply(media, Parse("{\"backdrop_path\":[\"\",\"/b.jpg\"],\"trailer\":\"abcdefghijk\",\"genre\":\"Dram\",\"releasedate\":\"Vizyon 2019-04-02\",\"duration\":\"01:45:00\"}"), "http://p.test");
        Assert.Equal(new[] { "http://p.test/b.jpg", watch, "Dram", "2019", "01:45:00" }, new[] { media.Backdrop, media.Trailer, media.Genre, media.Year, media.Duration });
    }

    [Fact]
    public void WatchHistoryKeepsTheNewestEntryPerItem()
    {
        var profile = new Profile();
        var film = new Media { Id = "1", Name = "Film", Kind = "vod", Extension = "mp4" };
        // Every save goes under the same account key; the short sleeps keep the save times apart
        // so the expected newest-first order does not hang on clock resolution.
        WatchHistoryStore.Save(profile, "account:a", film, 5000, 9000);
        Thread.Sleep(5);
        WatchHistoryStore.Save(profile, "account:a", new Media { Id = "7", Name = "Kanal", Kind = "live" }, 0, 0);
        Thread.Sleep(5);
        // Saving the same film again must update its entry to position 7000 instead of adding a
        // second one.
        WatchHistoryStore.Save(profile, "account:a", film, 7000, 9000);
        // An item with an empty id is expected to leave no entry.
        WatchHistoryStore.Save(profile, "account:a", new Media { Id = "", Name = "Kimliksiz", Kind = "vod" }, 1, 1);
        var items = WatchHistoryStore.Items(profile, "account:a");
        Assert.Equal(new[] { "vod:1", "live:7" }, items.Select(x => x.Kind + ":" + x.Id));
        Assert.Equal(7000, items[0].Position);
        // An entry stored only in the Movie field is still listed, reported with kind "vod".
        profile.WatchHistory["account:old"] = new WatchHistory { Movie = new WatchedItem { Id = "9", Name = "Eski" } };
        Assert.Equal("vod", WatchHistoryStore.Items(profile, "account:old").Single().Kind);
        // 105 distinct saves for one account must leave exactly 100 entries.
        for (int i = 0; i < 105; i++) WatchHistoryStore.Save(profile, "account:b", new Media { Id = "c" + i, Kind = "live" }, 0, 0);
        Assert.Equal(100, profile.WatchHistory["account:b"].Items.Count);
    }

    [Fact]
    public void JsonRowsUnwrapOnceAndReadObjectRows()
    {
        // An object keyed by row numbers under "data" yields one row per value.
        Assert.Equal(2, Json.Rows(Parse("{\"data\":{\"1\":{\"a\":1},\"2\":{\"a\":2}}}"), "data").Count());
        // Only one level of "data" is unwrapped, so the inner object counts as a single row rather
        // than three numbers.
        Assert.Single(Json.Rows(Parse("{\"data\":{\"data\":[1,2,3]}}"), "data"));
        Assert.Equal(2, Json.Rows("[{\"a\":1},{\"a\":2}]").Count());
        // A raw JSON string is accepted; malformed text or a non-container value gives no rows
        // instead of throwing.
        Assert.Empty(Json.Rows("[not json"));
        Assert.Empty(Json.Rows(5));
        // A numeric field is returned as text with a dot decimal separator.
        Assert.Equal("1.5", Json.Str(Parse("{\"v\":1.5}"), "v"));
    }

    [Fact]
    public void TrackIndexMatchesByIdThenByPosition()
    {
        // Id 3 is found in the first list at index 1; on the next line it is missing there, so its
        // index in the second list, 1, is used.
        Assert.Equal(1, VlcEngine.TrackIndex(3, new[] { 1, 3 }, new[] { 3 }));
        Assert.Equal(1, VlcEngine.TrackIndex(3, new[] { 1, 2 }, new[] { 2, 3 }));
        // With no id match, a single-entry first list gives index 0, two entries give -1, and id
        // -1 always gives -1.
        Assert.Equal(0, VlcEngine.TrackIndex(9, new[] { 4 }, new int[0]));
        Assert.Equal(-1, VlcEngine.TrackIndex(9, new[] { 4, 5 }, new int[0]));
        Assert.Equal(-1, VlcEngine.TrackIndex(-1, new[] { 4 }, new[] { 4 }));
    }

    [Fact]
    public void HttpStatusIsReadFromPlayerLogLines()
    {
        // Both the status-line form and the "HTTP error:" form yield the code.
        Assert.Equal(403, ConnectionDiagnostics.HttpStatus("access: HTTP/1.1 403 Forbidden"));
        Assert.Equal(404, ConnectionDiagnostics.HttpStatus("HTTP error: 404 not found"));
        // A 200 status, a number without an HTTP context and null input all give 0.
        Assert.Equal(0, ConnectionDiagnostics.HttpStatus("HTTP/1.1 200 OK"));
        Assert.Equal(0, ConnectionDiagnostics.HttpStatus("read 404 bytes"));
        Assert.Equal(0, ConnectionDiagnostics.HttpStatus(null));
    }

    [Fact]
    public void StreamReportNamesQualityAndAspect()
    {
        // The refresh rate passed to Describe is reported in hertz; missing audio and total rate
        // print as a dash, and frame counters are left out because HasStats is false.
        string full = new StreamDiagnostics { HasVideo = true, VideoCodec = "H264", Width = 1920, Height = 1080, Aspect = 1920.0 / 1080, Fps = 25, VideoBitrate = 4500000 }.Describe(60);
        foreach (string line in new[] { "Video: H264", "Ekran yenileme: 60 Hz", "FPS: 25", "Çözünürlük: 1920 × 1080 FHD", "En / boy oranı: 1,78 (16:9)", "Video bit hızı: 4500 kbps", "Veri hızı (toplam): —", "Ses: —" })
            Assert.Contains(line, full);
        Assert.DoesNotContain("Gösterilen", full);
        // A refresh value of 1 is expected to print a dash, and 720 × 576 carries no quality
        // label, so the line ends right after the height.
        string small = new StreamDiagnostics { Width = 720, Height = 576, Aspect = 4.0 / 3, HasStats = true, DisplayedFrames = 50, LostFrames = 2 }.Describe(1);
        foreach (string line in new[] { "Video: —", "Ekran yenileme: —", "Çözünürlük: 720 × 576\n", "(4:3)", "Gösterilen / kayıp kare: 50 / 2" })
            Assert.Contains(line, small.Replace("\r", ""));
    }

    [Fact]
    public void PanelEnvelopeAndProviderAddressesFollowTheProtocol()
    {
        string text = "{\"servers\":[{\"name\":\"Şule\"}]}";
        string envelope = Api.Encode(text);
        // The envelope is the base64 of the text plus five extra characters, and decoding
        // round-trips the non-ASCII name.
        Assert.Equal(Base64(text).Length + 5, envelope.Length);
        Assert.Equal(text, Api.Decode(envelope));
        Assert.Equal("Panel yanıtı çözülemedi.", Assert.Throws<InvalidDataException>(() => Api.Decode("abc")).Message);
        // The path and query of player_api.php are dropped, a directory path loses its trailing
        // slash, and anything other than an http(s) address gives an empty string.
        Assert.Equal("http://h.test:8080", Api.BaseUrl("http://h.test:8080/player_api.php?username=u"));
        Assert.Equal("http://h.test/x", Api.BaseUrl("http://h.test/x/"));
        Assert.Equal("", Api.BaseUrl("ftp://h.test/"));
        Assert.Equal("", Api.BaseUrl("h.test"));
    }

    [Fact]
    public void ProviderListsParseIntoCategoriesAndSeasons()
    {
        // An empty name becomes "Kategori" plus the id, a row without an id is dropped, and a
        // numeric id is accepted.
        var categories = Api.ParseCategories(Parse("[{\"category_id\":\"3\",\"category_name\":\"\"},{\"category_name\":\"kimliksiz\"},{\"category_id\":4,\"category_name\":\"Belgesel\"}]"));
        Assert.Equal(new[] { "3:Kategori 3", "4:Belgesel" }, categories.Select(x => x.Id + ":" + x.Name));
        // Existing categories keep their order, category 4 is not repeated, and only the new
        // category 3 is appended.
        var merged = Api.MergeCategories(new List<Category> { new Category { Id = "4", Name = "Belgesel" }, new Category { Id = "8", Name = "Spor" } }, categories);
        Assert.Equal(new[] { "4:Belgesel", "8:Spor", "3:Kategori 3" }, merged.Select(x => x.Id + ":" + x.Name));
        // Episodes are expected sorted by episode number; an untitled one is named "Bölüm" plus
        // its number, and the missing extension falls back to the "mp4" passed in.
        var series = Api.ParseSeries(Parse("{\"info\":{\"plot\":\"Özet\"},\"episodes\":{\"2\":[{\"id\":\"22\",\"episode_num\":\"2\",\"title\":\"İkinci\",\"container_extension\":\"mkv\"},{\"id\":\"21\",\"episode_num\":\"1\"}]}}"), "mp4");
        Assert.Equal("Özet", series.Plot);
        Assert.Equal(new[] { 2 }, series.Seasons.Keys);
        Assert.Equal(new[] { "21:Bölüm 1:mp4", "22:İkinci:mkv" }, series.Seasons[2].Select(x => x.Id + ":" + x.Title + ":" + x.Extension));
        // A plain episode array, with no season keys, is expected to land in season 1.
        Assert.Equal(new[] { 1 }, Api.ParseSeries(Parse("{\"episodes\":[{\"id\":\"1\"},{\"id\":\"2\"}]}"), "").Seasons.Keys);
    }
}
