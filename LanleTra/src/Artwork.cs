/*
 * Cleans up poster addresses from provider metadata, lets live channels that share a cleaned title
 * fall back to each other's images, and loads images into WPF Image controls through a disk cache.
 * Prepare fills ImageAlternatives, and Attach tries those after the main image. Attach creates one
 * shared ArtworkLoader the first time it runs. The loader reads a PNG named after the address's
 * SHA-1 hash, and otherwise fetches the image through FeaturedArtwork and saves a copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace LanleTra
{
    public static class Artwork
    {
        /// <summary>
        /// Created by the first Attach call and reused by every later one.
        /// </summary>
        private static ArtworkLoader shared;

        // Some providers omit the configured scheme in image metadata. Resolve such
        // values against the panel origin before any cached or remote request.
        public static string Resolve(string value, string provider)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            value = WebUtility.HtmlDecode(value.Trim()); Uri uri;
            // A value starting with "/" is resolved against the provider even if it parsed as
            // absolute, since a rooted path can parse as a file URI.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || value.StartsWith("/"))
            {
                Uri baseUri;
                if (!Uri.TryCreate((provider ?? "").TrimEnd('/') + "/", UriKind.Absolute, out baseUri) || !Uri.TryCreate(baseUri, value, out uri)) return "";
            }
            // Only http and https addresses without embedded credentials survive. Anything else
            // becomes "".
            if ((uri.Scheme != "http" && uri.Scheme != "https") || !string.IsNullOrEmpty(uri.UserInfo)) return "";
            return uri.AbsoluteUri;
        }

        // Conservative channel title key for exact, non-destructive image matching.
        // Display names are unchanged; only common quality/encoding suffixes are ignored.
        public static string ChannelKey(string name)
        {
            string key = (name ?? "").Normalize(NormalizationForm.FormKC).ToUpperInvariant();
            key = Regex.Replace(key, @"\s*[:|]\s*", ":"); key = Regex.Replace(key, @"\s+", " ").Trim();
            string previous;
            // Suffixes are removed from the end, one per pass, until nothing changes. For example,
            // "UK: NEWS HD 1080P" becomes "UK:NEWS HD 1080P" after the earlier steps, then
            // "UK:NEWS HD", then "UK:NEWS".
            do { previous = key; key = Regex.Replace(key, @"[\s\[\(]+(?:HD|FHD|UHD|SD|4K|8K|HEVC|H[.]?26[45]|RAW|ULTRA|1080P|720P|50\s?FPS|60\s?FPS)[\s\]\)]*$", "").Trim(); } while (key != previous);
            return key;
        }

        public static void Prepare(IEnumerable<Media> items, string provider)
        {
            List<Media> source = items.ToList();
            // Every item's alternatives are reset first, so non-live items and items with blank
            // keys end up with an empty array.
            foreach (Media media in source) { media.Image = Resolve(media.Image, provider); if (media.Kind == "vod") media.Backdrop = Resolve(media.Backdrop, provider); media.ImageAlternatives = new string[0]; }
            foreach (IGrouping<string,Media> channels in source.Where(x => x.Kind == "live").GroupBy(x => ChannelKey(x.Name)))
            {
                if (string.IsNullOrWhiteSpace(channels.Key)) continue;
                // Collects the distinct non-empty images of the group. Each member then gets up to
                // three that differ from its own.
                string[] urls = channels.Select(x => x.Image).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.Ordinal).ToArray();
                // Exact clean title only: substrings could match unrelated channels.
                foreach (Media media in channels)
                    media.ImageAlternatives = urls.Where(x => x != media.Image).Take(3).ToArray();
            }
        }

        public static void Attach(Image target, Media media)
        {
            if (shared == null) shared = new ArtworkLoader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Images"));
            // The primary image comes first, then the alternatives, with order kept and duplicates
            // dropped.
            string[] urls = new[] { media.Image }.Concat(media.ImageAlternatives ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray();
            if (urls.Length == 0) return;
            CancellationTokenSource request = null; bool complete = false;
            // Tries each address in turn until one decodes. complete stops later Loaded events
            // from reloading, and request blocks overlapping loads. Failures are swallowed, so a
            // later Loaded retries.
            target.Loaded += async (s, e) => { if (complete || request != null) return; CancellationTokenSource current = new CancellationTokenSource(); request = current; try { foreach (string url in urls) { BitmapSource image = await shared.Load(url, current.Token); if (current.IsCancellationRequested) return; if (image != null) { target.Source = image; complete = true; break; } } } catch (OperationCanceledException) { } catch { } finally { if (ReferenceEquals(request, current)) request = null; current.Dispose(); } };
            // Cancels an in-flight load. Because complete is still false, the next Loaded starts
            // again.
            target.Unloaded += (s, e) => { CancellationTokenSource active = request; request = null; if (active != null) active.Cancel(); };
        }
    }

    /// <summary>
    /// Posters by address: a copy kept as a file in the folder is read first, and one fetched
    /// through FeaturedArtwork is written there for the next time.
    /// </summary>
    public sealed class ArtworkLoader
    {
        private readonly string folder;
        private readonly FeaturedArtwork remote = new FeaturedArtwork();

        public ArtworkLoader(string folder) { this.folder = folder; }

        public async System.Threading.Tasks.Task<BitmapSource> Load(string url, CancellationToken token)
        {
            string file;
            // The cache name is the uppercase hex SHA-1 of the address's UTF-8 bytes, so each
            // address maps to one file.
            using (SHA1 sha = SHA1.Create()) file = Path.Combine(folder, BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(url))).Replace("-", "") + ".png");
            // An unreadable cached file falls through to a remote fetch, whose result then
            // overwrites it.
            if (File.Exists(file)) try { return Ui.Bitmap(file); } catch { }
            BitmapSource image = await remote.Load(url, token);
            if (image != null)
                try
                {
                    Directory.CreateDirectory(folder);
                    var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image));
                    // Write errors are ignored, and the fetched image is still returned.
                    using (FileStream output = File.Create(file)) encoder.Save(output);
                }
                catch { }
            return image;
        }
    }
}
