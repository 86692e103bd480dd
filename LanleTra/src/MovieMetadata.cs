/*
 * Copies provider metadata, looked up under several alternative keys, onto a Media object, and
 * downloads size-limited artwork images. Apply reads the backdrop, trailer, genre, release date
 * and duration, normalizing trailer links through TrailerUrl and keeping only a four-digit year.
 * FeaturedArtwork fetches an http or https image, caps the download size and pixel dimensions,
 * then decodes a frozen bitmap and keeps up to eight results keyed by the requested string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Media.Imaging;

namespace LanleTra {
    public static class MovieMetadata {
        /// <summary>
        /// Tries the keys in order and returns the first non-blank value, trimmed, or "" when every
        /// key is blank or missing.
        /// </summary>
        static string First(object data, params string[] keys) {
            foreach (var key in keys) {
                var value = Json.Str(data, key, "");
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            return "";
        }

        public static string TrailerUrl(string value) {
            value = (value ?? "").Trim();
            if (Regex.IsMatch(value, "^[A-Za-z0-9_-]{11}$")) return "https://www.youtube.com/watch?v=" + value;
            Uri u;
            if (!Uri.TryCreate(value, UriKind.Absolute, out u) || (u.Scheme != "https" && u.Scheme != "http") || !string.IsNullOrEmpty(u.UserInfo)) return "";
            var h = u.Host.ToLowerInvariant(); var id = "";
            if (h == "youtu.be") id = u.AbsolutePath.Trim('/');
            else if (h == "youtube.com" || h == "www.youtube.com" || h == "m.youtube.com" || h == "www.youtube-nocookie.com") {
                if (u.AbsolutePath == "/watch") id = HttpUtility.ParseQueryString(u.Query)["v"] ?? "";
                else { var parts = u.AbsolutePath.Split('/'); if (parts.Length == 3 && (parts[1] == "embed" || parts[1] == "shorts")) id = parts[2]; }
            }
            // A YouTube link whose id is malformed is rejected here instead of falling through to
            // the extension check.
            if (id.Length != 0) return Regex.IsMatch(id, "^[A-Za-z0-9_-]{11}$") ? "https://www.youtube.com/watch?v=" + id : "";
            if (h == "vimeo.com" || h == "www.vimeo.com" || h == "player.vimeo.com") return u.AbsoluteUri;
            var ext = Path.GetExtension(u.AbsolutePath).ToLowerInvariant();
            return ext == ".mp4" || ext == ".webm" || ext == ".m3u8" ? u.AbsoluteUri : "";
        }

        /// <summary>
        /// A field is only overwritten when a usable value was found, so missing keys leave
        /// existing values intact.
        /// </summary>
        public static void Apply(Media media, object info, string provider) {
            object back = Json.Get(info, "backdrop_path") ?? Json.Get(info, "backdrop");
            var path = back as string;
            // The backdrop may also be an array, in which case its first non-blank string entry is
            // used.
            if (path == null) path = Json.Arr(back).OfType<string>().FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
            var backdrop = Artwork.Resolve(path ?? "", provider);
            if (backdrop.Length != 0) media.Backdrop = backdrop;
            else if (provider == null && !string.IsNullOrWhiteSpace(path)) media.Backdrop = path.Trim();
            var trailer = TrailerUrl(First(info, "youtube_trailer", "trailer_url", "trailer"));
            if (trailer.Length != 0) media.Trailer = trailer;
            var genre = First(info, "genre"); var date = First(info, "releaseDate", "release_date", "releasedate", "year");
            var duration = First(info, "duration", "duration_minutes");
            if (genre.Length != 0) media.Genre = genre;
            // Extracts a standalone 19xx or 20xx year, so "2014-06-01" gives "2014"; a date
            // without one leaves Year unchanged.
            var year = Regex.Match(date, @"\b(19|20)\d{2}\b");
            if (year.Success) media.Year = year.Value;
            if (duration.Length != 0) media.Duration = duration;
        }
    }

    public sealed class FeaturedArtwork: IDisposable {
        /// <summary>
        /// The limit applies both to the declared Content-Length and to the bytes actually read.
        /// </summary>
        const int MaxBytes = 8 * 1024 * 1024;
        readonly HttpClient http = new HttpClient();
        readonly Dictionary<string, BitmapSource> images = new Dictionary<string, BitmapSource>();

        public FeaturedArtwork() { http.Timeout = TimeSpan.FromSeconds(10); }

        public async Task<BitmapSource> Load(string value, CancellationToken token) {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https") || !string.IsNullOrEmpty(uri.UserInfo)) return null;
            BitmapSource cached;
            if (images.TryGetValue(value, out cached)) return cached;
            try {
                using (var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token)) {
                    // A missing Content-Length passes this check because comparing null is false,
                    // so the read loop enforces the limit.
                    if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MaxBytes) return null;
                    using (var network = await response.Content.ReadAsStreamAsync())
                    using (var memory = new MemoryStream()) {
                        var buffer = new byte[16384]; int read;
                        while ((read = await network.ReadAsync(buffer, 0, buffer.Length, token)) > 0) {
                            if (memory.Length + read > MaxBytes) return null;
                            memory.Write(buffer, 0, read);
                        }
                        token.ThrowIfCancellationRequested(); memory.Position = 0;
                        // This decoder is used only to read the first frame's size, so oversized
                        // images are rejected before the full load.
                        var decoder = BitmapDecoder.Create(memory, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None);
                        var frame = decoder.Frames[0];
                        if (frame.PixelWidth > 16384 || frame.PixelHeight > 16384 || (long)frame.PixelWidth * frame.PixelHeight > 64000000) return null;
                        // Rewinds because the dimension check has already read the stream.
                        memory.Position = 0;
                        var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad;
                        // OnLoad reads the whole stream during EndInit, so the memory stream can
                        // be disposed on return, and Freeze lets the image cross threads; the
                        // width is capped at 1600 and the height scales with it.
                        image.DecodePixelWidth = Math.Min(1600, frame.PixelWidth); image.StreamSource = memory; image.EndInit(); image.Freeze();
                        // Once eight entries are cached, the whole cache is emptied rather than
                        // evicting a single entry.
                        if (images.Count >= 8) images.Clear();
                        images[value] = image;
                        return image;
                    }
                }
            } catch (OperationCanceledException) { token.ThrowIfCancellationRequested(); return null; }
            catch { return null; }
        }

        public void Dispose() { http.Dispose(); images.Clear(); }
    }
}
