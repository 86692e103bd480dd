/*
 * Programme guide rows are decoded into Programme objects, sorted by start time and reduced to a
 * short current/next text. Channel and category names are normalized and matched against keyword
 * patterns for each group to pick live items from a catalog. Other helpers list required runtime
 * paths that are absent under a folder, turn filled-in stream figures into a multi-line report,
 * and query GDI about the monitor holding a window. Summary picks the earliest matching entries
 * with FirstOrDefault, so it relies on the start-time order that Parse produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Text.RegularExpressions;
namespace LanleTra
{
    /// <summary>
    /// One guide entry: Start and End hold parsed instants, while StartLabel and EndLabel hold the
    /// HH:mm text shown, which can be filled even when the instants are null.
    /// </summary>
    public sealed class Programme
    {
        public string Title;
        public string Description;
        public string StartLabel;
        public string EndLabel;
        public DateTimeOffset? Start;
        public DateTimeOffset? End;
        /// <summary>
        /// Set only when the row's now_playing value is exactly "1"; Summary falls back on it when
        /// no time window contains the current instant.
        /// </summary>
        public bool Now;

        /// <summary>
        /// Gives "" with no start label, only the start when the end label is empty, otherwise text
        /// such as "20:00–21:30".
        /// </summary>
        public string TimeRange
        {
            get
            {
                return string.IsNullOrEmpty(StartLabel)
                    ? ""
                    : StartLabel + (string.IsNullOrEmpty(EndLabel) ? "" : "–" + EndLabel);
            }
        }

        /// <summary>
        /// Treats the value as Base64 UTF-8; strict decoding throws on invalid bytes, so text that
        /// fails to decode, or decodes to control characters other than newline, carriage return
        /// and tab, is returned unchanged.
        /// </summary>
        private static string Decode(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            try
            {
                byte[] bytes = Convert.FromBase64String(value);
                string text = new UTF8Encoding(false, true).GetString(bytes);
                return text.Any(c => char.IsControl(c) && c != '\n' && c != '\r' && c != '\t') ? value : text;
            }
            catch { return value; }
        }

        /// <summary>
        /// Accepts positive Unix seconds or milliseconds: values above ten digits are divided by
        /// 1000, so 1700000000000 and 1700000000 give the same instant; non-numeric, zero, negative
        /// or out-of-range input gives null.
        /// </summary>
        private static DateTimeOffset? Timestamp(string value)
        {
            long seconds;
            if (!long.TryParse(value, out seconds) || seconds <= 0) return null;
            if (seconds > 9999999999L) seconds = seconds / 1000L;
            try { return new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero).AddSeconds(seconds); }
            catch { return null; }
        }

        /// <summary>
        /// A parsed timestamp wins and is shown in local time; otherwise the raw text is parsed
        /// with the invariant culture, and a failure gives an empty label, which TimeRange treats
        /// as no time.
        /// </summary>
        private static string TimeLabel(DateTimeOffset? timestamp, string text)
        {
            if (timestamp.HasValue) return timestamp.Value.ToLocalTime().ToString("HH:mm");
            DateTime date;
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                ? date.ToString("HH:mm") : "";
        }

        public static List<Programme> Parse(object data)
        {
            IEnumerable<object> rows = Json.Rows(data, "epg_listings", "listings", "data");
            // Rows whose decoded title is blank are dropped, and entries without a start sort last
            // because they take DateTimeOffset.MaxValue.
            return rows.Select(row => {
                DateTimeOffset? start = Timestamp(Json.Str(row, "start_timestamp", ""));
                // end_timestamp is passed as the fallback for stop_timestamp.
                DateTimeOffset? end = Timestamp(Json.Str(row, "stop_timestamp", Json.Str(row, "end_timestamp", "")));
                return new Programme {
                    Title = Decode(Json.Str(row, "title", "")), Description = Decode(Json.Str(row, "description", "")),
                    Start = start, End = end, StartLabel = TimeLabel(start, Json.Str(row, "start", "")),
                    EndLabel = TimeLabel(end, Json.Str(row, "end", "")), Now = Json.Str(row, "now_playing", "") == "1"
                };
            }).Where(x => !string.IsNullOrWhiteSpace(x.Title)).OrderBy(x => x.Start ?? DateTimeOffset.MaxValue).ToList();
        }

        public static string Summary(List<Programme> items, DateTimeOffset now)
        {
            // Current is the first entry whose window holds now, with the start inclusive and the
            // end exclusive; failing that, it is the first entry flagged as playing whose end is
            // unknown or still ahead.
            Programme current = items.FirstOrDefault(x => x.Start.HasValue && x.End.HasValue && x.Start.Value <= now && x.End.Value > now)
                ?? items.FirstOrDefault(x => x.Now && (!x.End.HasValue || x.End.Value > now));
            // Next must start after now and, when current has an end, no earlier than that end:
            // with current 20:00–21:00, an entry at 20:30 is skipped and one at 21:00 is taken.
            Programme next = items.FirstOrDefault(x => x != current && x.Start.HasValue && x.Start.Value > now
                && (current == null || !current.End.HasValue || !x.Start.HasValue || x.Start.Value >= current.End.Value));
            var lines = new List<string>();
            if (current != null) lines.Add(L.T("Şimdi: ") + Format(current));
            if (next != null) lines.Add(L.T("Sonra: ") + Format(next));
            // Only when neither current nor next exists is the first entry with no times at all
            // shown, so a guide without dates still shows one title.
            if (lines.Count == 0)
            {
                Programme any = items.FirstOrDefault(x => !x.Start.HasValue && !x.End.HasValue);
                if (any != null) lines.Add(L.T("Program: ") + Format(any));
            }
            return lines.Count == 0 ? L.T("Program bilgisi yok") : string.Join("\n", lines);
        }

        private static string Format(Programme value)
        {
            return (string.IsNullOrEmpty(value.TimeRange) ? "" : value.TimeRange + "  ") + value.Title;
        }
    }

    public static class QuickChannels
    {
        /// <summary>
        /// Lowercases, decomposes and drops combining marks so accented names fit the ASCII
        /// patterns, for example "Çocuk" becomes "cocuk"; dotless ı has no decomposition and is
        /// mapped to i by hand.
        /// </summary>
        private static string Normalize(string text)
        {
            var builder = new StringBuilder();
            foreach (char c in (text ?? "").ToLowerInvariant().Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) builder.Append(c == 'ı' ? 'i' : c);
            return builder.ToString();
        }

        /// <summary>
        /// A keyword must be bounded by non-alphanumeric characters or the string ends, so "spor
        /// tv" matches sports but "transport" does not, while "eurosport2" matches through the
        /// trailing-character allowance; an unknown group matches nothing.
        /// </summary>
        public static bool Matches(string name, string group)
        {
            string pattern;
            switch (group)
            {
                case "sports": pattern = @"(^|[^a-z0-9])(spor|sport[a-z0-9]*|eurosport[a-z0-9]*|futbol|football|fussball|fußball|soccer|basket[a-z]*|motorsport[a-z]*|dazn|ssport|espn[a-z0-9]*|bundesliga|tennis)([^a-z0-9]|$)"; break;
                case "documentary": pattern = @"(^|[^a-z0-9])(belgesel[a-z]*|doku[a-z]*|documentar[a-z]*|discovery|national geographic|nat geo|history|animal planet)([^a-z0-9]|$)"; break;
                case "kids": pattern = @"(^|[^a-z0-9])(cocuk[a-z]*|kinder[a-z]*|kids|children|cartoon[a-z]*|nickelodeon|nick jr|disney[a-z]*|boomerang|super rtl|toggo|minika|kika)([^a-z0-9]|$)"; break;
                default: return false;
            }
            return Regex.IsMatch(Normalize(name), pattern, RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Matching category ids are gathered first so each item needs one set lookup; a live item
        /// qualifies through its category or through its own name, and items of any other Kind are
        /// never returned.
        /// </summary>
        public static List<Media> Select(Catalog catalog, string group)
        {
            HashSet<string> ids = new HashSet<string>(catalog.Categories.Where(c => Matches(c.Name, group)).Select(c => c.Id));
            return catalog.Items.Where(m => m.Kind == "live" && (ids.Contains(m.Category ?? "") || Matches(m.Name, group))).ToList();
        }

        /// <summary>
        /// The shortcut groups' titles as the home page shows them.
        /// </summary>
        public static string SectionName(string group)
        {
            return L.T(group == "sports" ? "Spor" : group == "documentary" ? "Belgesel" : group == "kids" ? "Çocuk" : "Tüm canlı kanallar");
        }
    }

    public static class RuntimeFiles
    {
        /// <summary>
        /// Returns the absent relative paths in check order, so an empty list means everything was
        /// found; the plugins folder counts as missing when it does not exist or holds no DLL in
        /// any subfolder.
        /// </summary>
        public static List<string> Missing(string folder)
        {
            var missing = new List<string>();
            string[] required = { "Assets\\background1.png", "Assets\\home_logo.png", "VLC\\libvlc.dll", "VLC\\libvlccore.dll" };
            foreach (string relative in required)
                if (!File.Exists(Path.Combine(folder, relative))) missing.Add(relative);
            string plugins = Path.Combine(folder, "VLC\\plugins");
            if (!Directory.Exists(plugins) || Directory.GetFiles(plugins, "*.dll", SearchOption.AllDirectories).Length == 0)
                missing.Add("VLC\\plugins");
            return missing;
        }
    }

    public sealed class StreamDiagnostics
    {
        public uint Width, Height, SampleRate, Channels, VideoBitrate, AudioBitrate;
        public double Fps, Aspect;
        public string VideoCodec = "", AudioCodec = "";
        /// <summary>
        /// Starts at -1 to mark an unknown rate, since Describe prints zero as a real reading.
        /// </summary>
        public double InputKbps = -1;
        public int ReadBytes, DisplayedFrames, LostFrames, DecodedVideo, DecodedAudio, PlayedAudio;
        public bool HasVideo, HasAudio, HasStats;

        /// <summary>
        /// At most two decimals with trailing zeros dropped, so 25.0 prints as 25.
        /// </summary>
        private static string Number(double value) { return value.ToString("0.##", L.Culture); }
        /// <summary>
        /// Divides by 1000 before adding kbps, so 4500000 reads "4500 kbps"; zero prints a dash.
        /// </summary>
        private static string Bitrate(uint value) { return value <= 0 ? "—" : Number(value / 1000.0) + " kbps"; }
        public string Describe(int displayHz)
        {
            // The tag comes from the height alone: 1440 gives FHD, 2160 and above give UHD, and
            // anything below 720 gets no tag.
            string quality = Height >= 2160 ? " UHD" : Height >= 1080 ? " FHD" : Height >= 720 ? " HD" : "";
            // A ratio within 0.02 of 16:9 or 4:3 gets that label; 1.77 is about 0.008 from 1.778,
            // so it prints "1.77 (16:9)".
            string aspect = Aspect > 0 ? Number(Aspect) + (Math.Abs(Aspect - 16.0 / 9) < 0.02 ? " (16:9)" :
                Math.Abs(Aspect - 4.0 / 3) < 0.02 ? " (4:3)" : "") : "—";
            var sb = new StringBuilder();
            sb.AppendLine("Video: " + (HasVideo ? VideoCodec : "—"));
            // Values of 0 or 1 are shown as unknown.
            sb.AppendLine(L.T("Ekran yenileme: ") + (displayHz > 1 ? displayHz + " Hz" : "—"));
            sb.AppendLine("FPS: " + (Fps > 0 ? Number(Fps) : "—"));
            sb.AppendLine(L.T("Çözünürlük: ") + (Width > 0 && Height > 0 ? Width + " × " + Height + quality : "—"));
            sb.AppendLine(L.T("En / boy oranı: ") + aspect);
            sb.AppendLine(L.T("Video bit hızı: ") + Bitrate(VideoBitrate));
            sb.AppendLine(L.T("Veri hızı (toplam): ") + (InputKbps >= 0 ? Number(InputKbps) + " kbps" : "—"));
            sb.AppendLine(L.T("Ses: ") + (HasAudio ? AudioCodec : "—"));
            sb.AppendLine(L.T("Örnekleme: ") + (SampleRate > 0 ? SampleRate + " Hz" : "—") + "   •   " + L.T("Kanallar: ") + (Channels > 0 ? Channels.ToString() : "—"));
            sb.AppendLine(L.T("Ses bit hızı: ") + Bitrate(AudioBitrate));
            sb.AppendLine(L.T("Piksel / PCM biçimi: bildirilmedi"));
            if (HasStats) sb.AppendLine(L.T("Gösterilen / kayıp kare: ") + DisplayedFrames + " / " + LostFrames);
            // TrimEnd drops the final line break, so the text ends on its last line.
            return sb.ToString().TrimEnd();
        }
    }

    static class DisplayInformation
    {
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateDC(string driver, string device, string output, IntPtr data);
        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr dc, int index);
        [DllImport("gdi32.dll")]
        static extern bool DeleteDC(IntPtr dc);

        /// <summary>
        /// Opens a device context for the screen the window is on and returns GetDeviceCaps index
        /// 116 as is; it returns 0 when the context cannot be created or anything throws.
        /// </summary>
        public static int RefreshRate(IntPtr window)
        {
            // Starts as zero so the finally block frees the context only after CreateDC succeeded,
            // including when GetDeviceCaps throws.
            IntPtr dc = IntPtr.Zero;
            try
            {
                string device = System.Windows.Forms.Screen.FromHandle(window).DeviceName;
                dc = CreateDC("DISPLAY", device, null, IntPtr.Zero);
                return dc == IntPtr.Zero ? 0 : GetDeviceCaps(dc, 116);
            }
            catch { return 0; }
            finally { if (dc != IntPtr.Zero) DeleteDC(dc); }
        }
    }
}
