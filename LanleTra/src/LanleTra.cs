/*
 * Wraps the native LibVLC engine through P/Invoke so that a window handle can host playback of a
 * stream URL, with pause, seek, volume, audio and subtitle track choice, and a snapshot of codecs,
 * picture geometry and throughput. A VlcEngine must be built first: the constructor points DLL
 * loading at the VLC folder, creates the core and its player, and hooks the native log. Play then
 * attaches media, and Dispose stops and releases the player before the core. While a stream plays,
 * the log callback runs from native code and publishes the latest HTTP status it finds, and Play
 * resets that status to zero for each new stream. The Json helpers read loosely shaped server
 * replies, and the Profile, Server, Login and WatchHistory classes hold settings and resume data.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace LanleTra {
    /// <summary>
    /// Owns the core and player handles; every member other than Dispose passes them straight to
    /// libvlc, so none may be called after Dispose has zeroed them.
    /// </summary>
    public sealed class VlcEngine : IDisposable {
        const string Dll = "libvlc.dll";
        // Kept alive for the engine lifetime; libvlc calls it back from native code.
        NativeLog nativeLog;
        /// <summary>
        /// Written from the native log callback with Interlocked and read through Volatile; zero
        /// means no status has been seen since the last Play.
        /// </summary>
        int streamHttpStatus;
        /// <summary>
        /// The player is created from core and must be released before it, which is the order
        /// Dispose keeps.
        /// </summary>
        IntPtr core, player;
        bool disposed;
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void NativeLog(IntPtr data, int level, IntPtr context, IntPtr format, IntPtr args);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "libvlc_log_set")]
        static extern void libvlc_log_set(IntPtr instance, NativeLog callback, IntPtr data);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "libvlc_log_unset")]
        static extern void libvlc_log_unset(IntPtr instance);
        /// <summary>
        /// vsnprintf expands the printf-style format with the va_list that libvlc hands to the log
        /// callback, so the message can be read as text.
        /// </summary>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "vsnprintf")]
        static extern int FormatNativeLog(IntPtr buffer, UIntPtr size, IntPtr format, IntPtr args);

        /// <summary>
        /// Adds the folder to the DLL search path, so it must run before the first libvlc call,
        /// when libvlc.dll is resolved.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string path);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr libvlc_new(int argc,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] argv);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void libvlc_release(IntPtr instance);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr libvlc_media_player_new(IntPtr instance);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void libvlc_media_player_release(IntPtr p);
        /// <summary>
        /// The location is taken as a raw pointer so the caller can pass its own NUL-terminated
        /// UTF-8 bytes, instead of an LPStr that .NET Framework would convert with the ANSI code
        /// page.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr libvlc_media_new_location(IntPtr instance, IntPtr url);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void libvlc_media_release(IntPtr m);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void libvlc_media_add_option(IntPtr m,
            [MarshalAs(UnmanagedType.LPStr)] string option);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void libvlc_media_player_set_media(IntPtr p, IntPtr m);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int libvlc_media_player_play(IntPtr p);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void libvlc_media_player_stop(IntPtr p);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void libvlc_media_player_pause(IntPtr p);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void libvlc_media_player_set_hwnd(IntPtr p, IntPtr hwnd);

        // Timeline, in milliseconds since media start.
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern long libvlc_media_player_get_time(IntPtr p);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern long libvlc_media_player_get_length(IntPtr p);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void libvlc_media_player_set_time(IntPtr p, long ms);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int libvlc_media_player_get_state(IntPtr p);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int libvlc_media_player_is_seekable(IntPtr p);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int libvlc_audio_set_volume(IntPtr p, int volume); // 0–100, >100 amplifies

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void libvlc_video_set_key_input(IntPtr p, uint on);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void libvlc_video_set_mouse_input(IntPtr p, uint on);

        // Audio and subtitle tracks; -1 means the track is off.
        // Descriptions belong to libvlc and must be released through the list allocator.
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr libvlc_audio_get_track_description(IntPtr p);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr libvlc_video_get_spu_description(IntPtr p);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void libvlc_track_description_list_release(IntPtr p);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int libvlc_audio_set_track(IntPtr p, int id);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int libvlc_video_set_spu(IntPtr p, int id);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int libvlc_audio_get_track(IntPtr p);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int libvlc_video_get_spu(IntPtr p);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int libvlc_video_get_size(IntPtr p, uint num, out uint width, out uint height);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr libvlc_media_player_get_media(IntPtr p);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint libvlc_media_tracks_get(IntPtr m, out IntPtr tracks);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void libvlc_media_tracks_release(IntPtr tracks, uint count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr libvlc_media_get_codec_description(int type, uint codec);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int libvlc_media_get_stats(IntPtr m, out MediaStats stats);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int libvlc_video_get_track(IntPtr p);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr libvlc_video_get_track_description(IntPtr p);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern float libvlc_media_player_get_fps(IntPtr p);

        /// <summary>
        /// The last HTTP status parsed from the native log for the current stream, or 0 if none has
        /// been parsed yet.
        /// </summary>
        public int HttpStatus { get { return Volatile.Read(ref streamHttpStatus); } }
        void EnableConnectionDiagnostics() {
            nativeLog = CaptureConnectionLog;
            // A null data pointer is enough because the delegate is bound to this instance, and
            // Dispose removes it with libvlc_log_unset.
            libvlc_log_set(core, nativeLog, IntPtr.Zero);
        }
        void CaptureConnectionLog(IntPtr data, int level, IntPtr context, IntPtr format, IntPtr args) {
            // libvlc log levels are 0 debug, 2 notice, 3 warning and 4 error, so only warnings and
            // errors are formatted and parsed.
            if (level < 3) return;
            IntPtr buffer = IntPtr.Zero;
            // Every exception is swallowed so none can unwind into the native caller, and the
            // buffer is freed in every case.
            try {
                buffer = Marshal.AllocHGlobal(2048);
                // vsnprintf returns the length it needed, so a result of 2048 or more marks a
                // truncated message and a negative one a failure; both are dropped rather than
                // parsed in part.
                int length = FormatNativeLog(buffer, new UIntPtr(2048), format, args);
                if (length <= 0 || length >= 2048) return;
                byte[] bytes = new byte[length];
                Marshal.Copy(buffer, bytes, 0, length);
                int status = ConnectionDiagnostics.HttpStatus(Encoding.UTF8.GetString(bytes));
                // Only a positive status replaces the stored one, so log lines without a status
                // leave the last one found in place.
                if (status > 0) Interlocked.Exchange(ref streamHttpStatus, status);
            } catch { }
            finally { if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer); }
        }

        /// <summary>
        /// A zero hwnd creates the engine without an output window, and test adds dummy video and
        /// audio outputs.
        /// </summary>
        public VlcEngine(IntPtr hwnd, bool test = false) {
            // Native libraries and plugins are loaded from the VLC folder beside the program.
            string vlcDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VLC");
            SetDllDirectory(vlcDirectory);
            // Set for the process before libvlc_new, so the core can find its plugins when it
            // starts.
            Environment.SetEnvironmentVariable("VLC_PLUGIN_PATH", Path.Combine(vlcDirectory, "plugins"));
            var args = new List<string> {
                "--avcodec-hw=none", // pure software decoding, no DXVA
                "--vout=wingdi",     // GDI rendering, no Direct3D
                "--aout=directsound",
                "--no-video-title-show", "--no-osd", "--quiet",
                "--network-caching=1500", "--file-caching=500",
                "--no-snapshot-preview",
                "--no-lua"
            };
            // The dummy outputs are added after the wingdi and directsound options that are
            // already in the list.
            if (test) { args.Add("--vout=dummy"); args.Add("--aout=dummy"); }
            // The argument count comes from the list, so options added above need no other change.
            core = libvlc_new(args.Count, args.ToArray());
            if (core == IntPtr.Zero) throw new InvalidOperationException(L.T("Video motoru başlatılamadı."));
            player = libvlc_media_player_new(core);
            if (player == IntPtr.Zero) { libvlc_release(core); core = IntPtr.Zero; throw new InvalidOperationException(L.T("Oynatıcı başlatılamadı.")); }
            // The log hook is set only after both handles exist, because it needs the core.
            EnableConnectionDiagnostics();
            // Without a window handle libvlc picks its own output, so embedding depends on a
            // non-zero hwnd.
            if (hwnd != IntPtr.Zero) libvlc_media_player_set_hwnd(player, hwnd);
            // VLC's own key/mouse handling fights WPF; our window captures both.
            libvlc_video_set_key_input(player, 0);
            libvlc_video_set_mouse_input(player, 0);
        }

        /// <summary>
        /// Plays with the global network caching of 1500 ms.
        /// </summary>
        public void Play(string url) { Play(url, false); }

        public void Play(string url, bool fastLive) {
            // The URL is encoded as UTF-8 with an explicit terminator; for example a "ç" in a path
            // becomes two bytes in the buffer.
            byte[] bytes = Encoding.UTF8.GetBytes(url + '\0');
            IntPtr ptr = Marshal.AllocHGlobal(bytes.Length);
            IntPtr media = IntPtr.Zero;
            try {
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
                media = libvlc_media_new_location(core, ptr);
                if (media == IntPtr.Zero) throw new InvalidOperationException(L.T("Yayın açılamadı."));
                // This option applies only to this media and lowers its network caching from the
                // global 1500 ms to 800 ms.
                if (fastLive) libvlc_media_add_option(media, ":network-caching=800");
                libvlc_media_player_set_media(player, media);
                // The status is zeroed after the new media is set and before play starts, so
                // HttpStatus is not carried over from the previous stream.
                Interlocked.Exchange(ref streamHttpStatus, 0);
                if (libvlc_media_player_play(player) != 0)
                    throw new InvalidOperationException(L.T("Yayın başlatılamadı."));
            } finally {
                // The player holds its own reference to the media it was given, so ours is dropped
                // on both the success and the throw path.
                if (media != IntPtr.Zero) libvlc_media_release(media);
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// The raw libvlc_state_t number, passed through unchanged.
        /// </summary>
        public int State { get { return libvlc_media_player_get_state(player); } }
        public long Time { get { return libvlc_media_player_get_time(player); } }
        public long Length { get { return libvlc_media_player_get_length(player); } }
        public bool Seekable { get { return libvlc_media_player_is_seekable(player) != 0; } }
        public void Pause() { libvlc_media_player_pause(player); }
        /// <summary>
        /// A no-op when the media is not seekable, and negative targets are clamped, so -5000 seeks
        /// to 0.
        /// </summary>
        public void Seek(long time) { if (Seekable) libvlc_media_player_set_time(player, Math.Max(0, time)); }
        /// <summary>
        /// Passed to libvlc unchecked; the range is noted on the import.
        /// </summary>
        public void Volume(int volume) { libvlc_audio_set_volume(player, volume); }

        // subtitles=true selects the subpicture (caption) track; false, the audio track.
        // id=-1 (Off) is valid for both. Returns false if LibVLC rejects the id.
        public bool SetTrack(bool subtitles, int id) {
            // libvlc returns 0 on success and -1 on failure, which becomes true or false here.
            return (subtitles ? libvlc_video_set_spu(player, id) : libvlc_audio_set_track(player, id)) == 0;
        }
        public int CurrentTrack(bool subtitles) {
            return subtitles ? libvlc_video_get_spu(player) : libvlc_audio_get_track(player);
        }

        /// <summary>
        /// Only video output 0 is queried, and the result reads as width x height, such as
        /// "1920x1080".
        /// </summary>
        public string VideoSize() {
            uint w, h;
            libvlc_video_get_size(player, 0, out w, out h);
            return w + "x" + h;
        }

        /// <summary>
        /// Reads a NUL-terminated UTF-8 string of at most 4096 bytes; a null pointer gives an empty
        /// string.
        /// </summary>
        static string Utf8(IntPtr p) {
            if (p == IntPtr.Zero) return "";
            int length = 0;
            while (Marshal.ReadByte(p, length) != 0 && length < 4096) length++;
            byte[] bytes = new byte[length];
            Marshal.Copy(p, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Walks libvlc's linked list of track descriptions, stops after 100 entries, and gives the
        /// -1 entry a translated "off" label instead of its native name.
        /// </summary>
        public List<Track> Tracks(bool subtitles) {
            var list = new List<Track>();
            // libvlc_track_description_t layout: id, name (UTF-8), next.
            IntPtr node = subtitles ? libvlc_video_get_spu_description(player)
                                    : libvlc_audio_get_track_description(player);
            // The list head is kept apart from the moving node pointer because the whole list is
            // released from its head.
            IntPtr owned = node;
            try {
                while (node != IntPtr.Zero && list.Count < 100) {
                    var d = (Desc)Marshal.PtrToStructure(node, typeof(Desc));
                    list.Add(new Track { Id = d.id, Name = d.id == -1 ? L.T("Kapalı") : Utf8(d.name) });
                    node = d.next;
                }
            } finally { if (owned != IntPtr.Zero) libvlc_track_description_list_release(owned); }
            return list;
        }

        /// <summary>
        /// These structs mirror libvlc's native layouts field by field, so their order and types
        /// must not change.
        /// </summary>
        struct AudioTrack { public uint Channels, Rate; }
        struct Desc { public int id; public IntPtr name, next; }
        /// <summary>
        /// Sequential layout matching libvlc_media_stats_t; only some fields are read, but all are
        /// needed to keep the later offsets right.
        /// </summary>
        struct MediaStats {
            public int ReadBytes; public float InputBitrate; public int DemuxBytes; public float DemuxBitrate;
            public int Corrupt, Discontinuities, DecodedVideo, DecodedAudio, Displayed, LostVideo;
            public int PlayedAudio, LostAudio, SentPackets, SentBytes; public float SendBitrate;
        }
        /// <summary>
        /// Specific points at the type-specific record, read as VideoTrack or AudioTrack once Type
        /// is known.
        /// </summary>
        struct MediaTrack {
            public uint Codec, Original;
            public int Id, Type, Profile, Level;
            public IntPtr Specific; public uint Bitrate; public IntPtr Language, Description;
        }
        struct VideoTrack { public uint Height, Width, SarNum, SarDen, FpsNum, FpsDen; }

        /// <summary>
        /// Safe to call more than once; the player is stopped before it is released, and the log
        /// hook is removed before the core is released so the callback cannot run after the
        /// instance is gone.
        /// </summary>
        public void Dispose() {
            if (disposed) return;
            disposed = true;
            if (player != IntPtr.Zero) { libvlc_media_player_stop(player); libvlc_media_player_release(player); }
            if (core != IntPtr.Zero) { libvlc_log_unset(core); libvlc_release(core); }
            // Keeps the delegate reachable at least until libvlc_log_unset has returned.
            GC.KeepAlive(nativeLog);
            player = core = IntPtr.Zero;
        }
        /// <summary>
        /// Stopwatch timestamp of the previous stats sample; 0 means there is none, so the next
        /// Diagnostics call only records a baseline.
        /// </summary>
        long lastStatsTime;
        int lastReadBytes;
        /// <summary>
        /// Clearing both fields makes the next Diagnostics call a baseline, so no rate is worked
        /// out against another stream's byte count.
        /// </summary>
        public void ResetStatistics() { lastStatsTime = 0; lastReadBytes = 0; }

        /// <summary>
        /// The codec number is passed to libvlc for a readable name, and read as its four ASCII
        /// bytes when libvlc gives no name.
        /// </summary>
        static string CodecName(int type, uint codec) {
            string name = Utf8(libvlc_media_get_codec_description(type, codec));
            if (!string.IsNullOrWhiteSpace(name)) return name;
            // Older plugins expose only a fourCC; avoid showing a meaningless integer.
            return Encoding.ASCII.GetString(BitConverter.GetBytes(codec)).TrimEnd('\0', ' ');
        }
        /// <summary>
        /// Maps the player's active track id to an index into the media's track list; for example
        /// active 3, media ids {1,2} and player ids {2,3} find no exact match, and 3 sits at
        /// position 1 in the player ids, which is below 2, so 1 is returned; negative active ids
        /// return -1.
        /// </summary>
        public static int TrackIndex(int active, int[] mediaIds, int[] playerIds) {
            if (active < 0) return -1;
            int exact = Array.IndexOf(mediaIds, active);
            if (exact >= 0) return exact;
            // Otherwise match by position among the player's track ids, or take the only track.
            int positional = Array.IndexOf(playerIds, active);
            return positional >= 0 && positional < mediaIds.Length ? positional : (mediaIds.Length == 1 ? 0 : -1);
        }
        /// <summary>
        /// Type 1 reads the video descriptions and anything else the audio ones; the -1 disable
        /// entry is skipped and at most 128 ids are gathered before they are matched with
        /// TrackIndex.
        /// </summary>
        int SelectedTrack(int type, int active, List<MediaTrack> tracks) {
            var ids = new List<int>();
            IntPtr node = type == 1 ? libvlc_video_get_track_description(player) : libvlc_audio_get_track_description(player);
            IntPtr owned = node;
            try { while (node != IntPtr.Zero && ids.Count < 128) { var d = (Desc)Marshal.PtrToStructure(node, typeof(Desc)); if (d.id >= 0) ids.Add(d.id); node = d.next; } }
            finally { if (owned != IntPtr.Zero) libvlc_track_description_list_release(owned); }
            return TrackIndex(active, tracks.ConvertAll(x => x.Id).ToArray(), ids.ToArray());
        }
        /// <summary>
        /// Returns an empty result with every Has flag false when no media is attached; the media
        /// reference taken here is released in the finally block.
        /// </summary>
        public StreamDiagnostics Diagnostics() {
            var result = new StreamDiagnostics();
            IntPtr media = libvlc_media_player_get_media(player);
            if (media == IntPtr.Zero) return result;
            IntPtr tracks = IntPtr.Zero;
            uint count = 0;
            try {
                // The returned array holds count track pointers and is released with that same
                // count.
                count = libvlc_media_tracks_get(media, out tracks);
                int selectedAudio = CurrentTrack(false), selectedVideo = libvlc_video_get_track(player);
                var videoTracks = new List<MediaTrack>();
                var audioTracks = new List<MediaTrack>();
                // At most 128 tracks are read; libvlc track type 0 is audio and 1 is video, and
                // other types are left out.
                for (int i = 0; i < Math.Min(count, 128u) && tracks != IntPtr.Zero; i++) {
                    IntPtr node = Marshal.ReadIntPtr(tracks, i * IntPtr.Size);
                    if (node == IntPtr.Zero) continue;
                    var track = (MediaTrack)Marshal.PtrToStructure(node, typeof(MediaTrack));
                    if (track.Specific == IntPtr.Zero) continue; // Tracks without type-specific data are skipped.
                    if (track.Type == 1) videoTracks.Add(track);
                    else if (track.Type == 0) audioTracks.Add(track);
                }
                int videoIndex = SelectedTrack(1, selectedVideo, videoTracks), audioIndex = SelectedTrack(0, selectedAudio, audioTracks);
                if (videoIndex >= 0) {
                    var track = videoTracks[videoIndex];
                    var video = (VideoTrack)Marshal.PtrToStructure(track.Specific, typeof(VideoTrack));
                    result.HasVideo = true; result.VideoCodec = CodecName(1, track.Codec); result.VideoBitrate = track.Bitrate;
                    result.Width = video.Width; result.Height = video.Height;
                    // Frame rate is numerator over denominator, for example 30000/1001 gives about
                    // 29.97; a zero denominator gives 0.
                    result.Fps = video.FpsDen > 0 ? (double)video.FpsNum / video.FpsDen : 0;
                    // Display aspect is width over height times the sample aspect ratio, so
                    // 720x576 with SAR 16:15 gives 1.25 × 1.0667 ≈ 1.333; a missing SAR counts as
                    // 1, and zero height gives 0.
                    result.Aspect = video.Height > 0 ? (double)video.Width / video.Height * (video.SarDen > 0 && video.SarNum > 0 ? (double)video.SarNum / video.SarDen : 1) : 0;
                }
                if (audioIndex >= 0) {
                    var track = audioTracks[audioIndex];
                    var audio = (AudioTrack)Marshal.PtrToStructure(track.Specific, typeof(AudioTrack));
                    result.HasAudio = true; result.AudioCodec = CodecName(0, track.Codec); result.AudioBitrate = track.Bitrate;
                    result.SampleRate = audio.Rate; result.Channels = audio.Channels;
                }
                // If the track carries no frame rate, the player's own fps value is used instead.
                if (result.Fps <= 0 && result.HasVideo) result.Fps = libvlc_media_player_get_fps(player);
                MediaStats stats;
                // libvlc_media_get_stats returns nonzero when statistics are available.
                if (libvlc_media_get_stats(media, out stats) != 0) {
                    result.HasStats = true; result.ReadBytes = stats.ReadBytes; result.DisplayedFrames = stats.Displayed;
                    result.LostFrames = stats.LostVideo; result.DecodedVideo = stats.DecodedVideo; result.DecodedAudio = stats.DecodedAudio; result.PlayedAudio = stats.PlayedAudio;
                    long now = Stopwatch.GetTimestamp();
                    double elapsed = (double)(now - lastStatsTime) / Stopwatch.Frequency;
                    // No rate is reported on the first sample or when the byte counter went
                    // backwards; for example 250000 more bytes in 0.5 s give 250000 × 8 / 0.5 /
                    // 1000 = 4000 kbps.
                    if (lastStatsTime != 0 && elapsed > 0 && stats.ReadBytes >= lastReadBytes)
                        result.InputKbps = ((long)stats.ReadBytes - lastReadBytes) * 8.0 / elapsed / 1000;
                    // Each sample becomes the baseline for the next call, so the rate covers the
                    // gap between two Diagnostics calls.
                    lastStatsTime = now; lastReadBytes = stats.ReadBytes;
                }
                return result;
            } finally {
                if (tracks != IntPtr.Zero) libvlc_media_tracks_release(tracks, count);
                libvlc_media_release(media);
            }
        }
    }
    /// <summary>
    /// Helpers over JavaScriptSerializer output, where objects arrive as Dictionary&lt;string,
    /// object&gt; and arrays as object[] or ArrayList.
    /// </summary>
    public static class Json {
        public static JavaScriptSerializer New() {
            // Payloads over 64 MiB or nested deeper than 128 levels make the serializer throw.
            return new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024, RecursionLimit = 128 };
        }
        /// <summary>
        /// Never returns null, so Get and Str on null, arrays or scalars give null or the fallback
        /// instead of throwing.
        /// </summary>
        public static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        public static object Get(object o, string key) { object v; return Obj(o).TryGetValue(key, out v) ? v : null; }
        /// <summary>
        /// Values are turned into text with the invariant culture, so 1.5 becomes "1.5" on any
        /// system locale.
        /// </summary>
        public static string Str(object o, string key, string fallback = "") { object v = Get(o, key); return v == null ? fallback : Convert.ToString(v, CultureInfo.InvariantCulture); }
        public static IEnumerable<object> Arr(object o) { var a = o as object[]; if (a != null) return a; var l = o as System.Collections.ArrayList; return l == null ? Enumerable.Empty<object>() : l.Cast<object>(); }
        public static object Expand(object o) {
            // Arrays and objects may arrive JSON-encoded inside a string.
            var s = o as string;
            // A string that fails to parse is returned unchanged.
            if (s != null && (s.TrimStart().StartsWith("[") || s.TrimStart().StartsWith("{"))) {
                try { return New().DeserializeObject(s); } catch { }
            }
            return o;
        }
        /// <summary>
        /// The first wrapper key found is unwrapped once, with no wrappers after that; an object
        /// with none of them gives its values as rows, such as {"1":{...},"2":{...}}, and a scalar
        /// gives no rows.
        /// </summary>
        public static IEnumerable<object> Rows(object o, params string[] wrappers) {
            o = Expand(o);
            var obj = o as Dictionary<string, object>;
            if (obj != null) {
                foreach (var w in wrappers) if (obj.ContainsKey(w)) return Rows(obj[w]);
                return obj.Values;
            }
            return Arr(o);
        }
    }
    public class Server { public string Id { get; set; } public string Name { get; set; } public string Url { get; set; } public override string ToString() { return Name; }
        /// <summary>
        /// Joins Id with the result of Api.BaseUrl for Url.
        /// </summary>
        public string Key { get { return Id + "|" + Api.BaseUrl(Url); } } }
    public class Login { public string User { get; set; } public string Password { get; set; } public string ServerKey { get; set; } }
    public class Profile {
        public string Mac { get; set; } public string Selected { get; set; } public string SelectedLogin { get; set; } public string Format { get; set; } public string Language { get; set; } public string ViewMode { get; set; } public int Volume { get; set; } public bool FastLive { get; set; }
        public List<Server> Servers { get; set; } public Dictionary<string, Login> Logins { get; set; } public List<string> Favorites { get; set; } public Dictionary<string, WatchHistory> WatchHistory { get; set; }
        /// <summary>
        /// Defaults for a new profile; the collections start empty, never null.
        /// </summary>
        public Profile(){ Volume=80; Format="ts"; FastLive=true; Language="tr"; ViewMode="grid"; Servers=new List<Server>(); Logins=new Dictionary<string,Login>(); Favorites=new List<string>(); WatchHistory=new Dictionary<string,WatchHistory>(); }
    }
    public class WatchedItem { public string Kind { get; set; } public string Id { get; set; } public string Name { get; set; } public string Extension { get; set; } public string ParentId { get; set; } public string ParentName { get; set; } public long Position { get; set; } public long Length { get; set; } public long Updated { get; set; } }
    /// <summary>
    /// Holds the last movie, series and channel entries apart from the general item list, which
    /// starts empty.
    /// </summary>
    public class WatchHistory {
        public WatchedItem Movie { get; set; } public WatchedItem Series { get; set; } public WatchedItem Channel { get; set; }
        public List<WatchedItem> Items { get; set; }
        public WatchHistory() { Items = new List<WatchedItem>(); }
    }
}
