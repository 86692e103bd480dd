/*
 * Runs a playback engine on a dedicated background thread, feeding it queued commands and
 * publishing periodic snapshots of its status, which the public properties read without touching
 * the engine. Revision counters tie commands and snapshots to the latest Play request, so stale
 * work is dropped. CatalogSession caches per-kind item and category fetches and shares them across
 * callers. A failed item fetch is removed from the cache, and each caller can cancel its own wait
 * without cancelling the shared request. ConnectionDiagnostics appends stage/code pairs to a
 * size-capped log and extracts HTTP error codes from message text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LanleTra
{
    /// <summary>
    /// Every VlcEngine call happens on the worker thread started by the constructor. Public methods
    /// only enqueue delegates or read the current snapshot, so callers never block on the engine.
    /// </summary>
    public sealed class AsyncVlcEngine
    {
        /// <summary>
        /// Drained only by Run. Send stops adding once closing is set, and pending commands left in
        /// the queue at shutdown are never run.
        /// </summary>
        private readonly BlockingCollection<Action<VlcEngine>> commands =
            new BlockingCollection<Action<VlcEngine>>();
        /// <summary>
        /// Completed in Run's last finally block, after the engine has been disposed, and handed
        /// out by StopAsync.
        /// </summary>
        private readonly TaskCompletionSource<bool> stopped =
            new TaskCompletionSource<bool>();
        /// <summary>
        /// Pairs the requestedRevision increment with the snapshot reset in Play, and the revision
        /// check before publishing in Run. This keeps a probe of an older playback from overwriting
        /// the empty snapshot Play just installed.
        /// </summary>
        private readonly object playbackLock = new object();
        private volatile Snapshot snapshot = new Snapshot();
        private static readonly object logLock = new object();
        /// <summary>
        /// 0 while running, 1 once StopAsync or the worker's exit sets it; read with Volatile.Read
        /// and written with Interlocked.Exchange.
        /// </summary>
        private int closing;
        /// <summary>
        /// Revision whose Play command the worker actually executed; written only on the worker
        /// thread.
        /// </summary>
        private int playbackRevision;
        /// <summary>
        /// Incremented by each Play call. For example, a Seek queued at revision 2 does nothing if
        /// a later Play has moved this to 3.
        /// </summary>
        private int requestedRevision;
        private readonly IntPtr hwnd;
        /// <summary>
        /// Set when a queued command throws and cleared when a new Play runs; it is copied into
        /// every later snapshot.
        /// </summary>
        private string commandError = "";

        /// <summary>
        /// The defaults are what readers see between a Play call and the worker's first probe of
        /// the new playback.
        /// </summary>
        private sealed class Snapshot
        {
            public int State = 1;
            public int HttpStatus;
            public long Time;
            public long Length;
            public bool Seekable;
            public int Audio = -1;
            public int Subtitle = -1;
            public string Error = "";
            public StreamDiagnostics Diagnostics = new StreamDiagnostics();
            public List<Track> AudioTracks = new List<Track>();
            public List<Track> SubtitleTracks = new List<Track>();
        }

        public AsyncVlcEngine(IntPtr hwnd)
        {
            this.hwnd = hwnd;
            // Background thread, so it does not keep the process alive; the apartment state must
            // be set before Start.
            Thread worker = new Thread(Run) { IsBackground = true, Name = "LanleTra playback" };
            worker.SetApartmentState(ApartmentState.MTA);
            worker.Start();
        }

        private void Send(Action<VlcEngine> command)
        {
            if (Volatile.Read(ref closing) == 0) commands.Add(command);
        }

        /// <summary>
        /// Captures the revision at request time, so the command is skipped if a Play call happens
        /// before the worker reaches it.
        /// </summary>
        private void SendCurrent(Action<VlcEngine> command)
        {
            int revision = Volatile.Read(ref requestedRevision);
            Send(e =>
            {
                if (revision == Volatile.Read(ref requestedRevision))
                    command(e);
            });
        }

        /// <summary>
        /// Each pass waits up to 100 ms for a command and runs it, then polls the engine and
        /// publishes a snapshot. Polling is skipped until some Play has executed, and while a newer
        /// Play is still queued.
        /// </summary>
        private void Run()
        {
            VlcEngine engine = null;
            DateTime nextProbe = DateTime.MinValue;
            int metadataCounter = 0;
            int probedRevision = 0;
            int lastState = -1;
            int lastHttp = 0;
            List<Track> sourceAudio = new List<Track>();
            List<Track> sourceSubtitles = new List<Track>();
            StreamDiagnostics sourceDiagnostics = new StreamDiagnostics();
            try
            {
                engine = new VlcEngine(hwnd, false);
                Log("Player worker ready");
                while (Volatile.Read(ref closing) == 0)
                {
                    Action<VlcEngine> command;
                    if (commands.TryTake(out command, 100) &&
                        Volatile.Read(ref closing) == 0)
                        try { command(engine); }
                        catch (Exception ex)
                        {
                            // A failing command does not stop the loop; its message stays in
                            // snapshots until the next Play clears it.
                            commandError = L.T("Oynatıcı işlemi tamamlanamadı. Yeniden açmayı deneyin.");
                            Log("Command failed: " + ex.GetType().Name);
                        }
                    if (Volatile.Read(ref closing) != 0) break;
                    int revision = playbackRevision;
                    if (revision == 0 || revision != Volatile.Read(ref requestedRevision))
                        continue;
                    // Commands can wake the loop sooner than the 100 ms timeout, so this caps
                    // probes at about four per second. The first probe is immediate because
                    // nextProbe starts at MinValue.
                    if ((DateTime.UtcNow - nextProbe).TotalMilliseconds < 250d) continue;
                    nextProbe = DateTime.UtcNow;
                    // A new playback resets the per-source caches. Starting metadataCounter at 3
                    // makes the first probe in state 3 or 4 reach 4 and fetch tracks at once, then
                    // every fourth probe (about once a second). Resetting lastState to -1 and
                    // lastHttp to 0 makes the first state and first positive HTTP code get
                    // recorded again.
                    if (probedRevision != revision)
                    {
                        probedRevision = revision;
                        metadataCounter = 3;
                        lastState = -1;
                        lastHttp = 0;
                        sourceDiagnostics = new StreamDiagnostics();
                        sourceAudio = new List<Track>();
                        sourceSubtitles = new List<Track>();
                    }
                    int state = engine.State;
                    if (state != lastState)
                    {
                        lastState = state;
                        ConnectionDiagnostics.Record("playback-state", state);
                    }
                    int current = engine.HttpStatus;
                    // Only a positive code different from the last recorded one is logged. A drop
                    // to 0 does not clear lastHttp, so the same code returning later is not logged
                    // twice.
                    if (current > 0 && current != lastHttp)
                    {
                        lastHttp = current;
                        ConnectionDiagnostics.Record("playback-http", current);
                    }
                    if (state == 3 || state == 4)
                    {
                        if (++metadataCounter % 4 == 0)
                        {
                            sourceAudio = engine.Tracks(false);
                            sourceSubtitles = engine.Tracks(true);
                            // A diagnostics failure yields empty diagnostics instead of leaving
                            // the loop.
                            try { sourceDiagnostics = engine.Diagnostics(); }
                            catch { sourceDiagnostics = new StreamDiagnostics(); }
                        }
                    }
                    else
                    {
                        // In any state other than 3 or 4, cached tracks and diagnostics are
                        // cleared, so the snapshot shows none.
                        sourceDiagnostics = new StreamDiagnostics();
                        sourceAudio = new List<Track>();
                        sourceSubtitles = new List<Track>();
                    }
                    Snapshot values = new Snapshot
                    {
                        State = state,
                        HttpStatus = current,
                        Time = engine.Time,
                        Length = engine.Length,
                        Seekable = engine.Seekable,
                        Audio = engine.CurrentTrack(false),
                        Subtitle = engine.CurrentTrack(true),
                        AudioTracks = sourceAudio,
                        SubtitleTracks = sourceSubtitles,
                        Error = commandError,
                        Diagnostics = sourceDiagnostics
                    };
                    // If Play incremented requestedRevision during this probe, the values are
                    // discarded and Play's fresh snapshot stays.
                    lock (playbackLock) if (playbackRevision == requestedRevision) snapshot = values;
                }
            }
            catch (Exception ex)
            {
                // Any exception escaping the loop, including from engine construction, publishes
                // state 7 with an error message, and no further commands run.
                snapshot = new Snapshot
                {
                    State = 7,
                    Error = L.T("Oynatıcı başlatılamadı. VLC klasörünü kontrol edin.")
                };
                Log("Worker failed: " + ex.GetType().Name);
            }
            finally
            {
                try
                {
                    if (engine != null)
                    {
                        Log("Stopping player");
                        engine.Dispose();
                        Log("Player stopped");
                    }
                }
                catch (Exception ex) { Log("Player cleanup failed: " + ex.GetType().Name); }
                finally
                {
                    // Set here too, so Send stops queuing after the worker has exited even without
                    // StopAsync.
                    Interlocked.Exchange(ref closing, 1);
                    stopped.TrySetResult(true);
                }
            }
        }
        /// <summary>
        /// Only raises the flag; the worker notices within about one 100 ms wait, disposes the
        /// engine, then completes the returned task. Repeated calls return the same task.
        /// </summary>
        public Task StopAsync()
        {
            Interlocked.Exchange(ref closing, 1);
            return stopped.Task;
        }

        public int State { get { return snapshot.State; } }
        public long Time { get { return snapshot.Time; } }
        public long Length { get { return snapshot.Length; } }
        public bool Seekable { get { return snapshot.Seekable; } }
        public string Error { get { return snapshot.Error; } }
        public StreamDiagnostics Diagnostics { get { return snapshot.Diagnostics; } }
        public int HttpStatus { get { return snapshot.HttpStatus; } }

        public void Play(string url) { Play(url, false); }
        /// <summary>
        /// Incrementing the revision and resetting the snapshot together invalidates every older
        /// queued command and clears stale status immediately. The delegate rechecks the revision,
        /// so of several rapid Play calls only the last one reaches the engine.
        /// </summary>
        public void Play(string url, bool fastLive)
        {
            int revision;
            lock (playbackLock)
            {
                revision = ++requestedRevision;
                snapshot = new Snapshot();
            }
            Send(e =>
            {
                if (revision != Volatile.Read(ref requestedRevision)) return;
                // Set before engine.Play, so the next loop pass starts probing this playback.
                playbackRevision = revision;
                commandError = "";
                e.ResetStatistics();
                e.Play(url, fastLive);
            });
        }
        public void Pause() { SendCurrent(e => e.Pause()); }
        public void Seek(long time) { SendCurrent(e => e.Seek(time)); }
        public void Volume(int volume) { SendCurrent(e => e.Volume(volume)); }
        /// <summary>
        /// A false result becomes an exception, so Run records it in commandError.
        /// </summary>
        public void SetTrack(bool subtitles, int id)
        { SendCurrent(e => { if (!e.SetTrack(subtitles, id)) throw new InvalidOperationException("Track selection failed"); }); }
        public int CurrentTrack(bool subtitles) { return subtitles ? snapshot.Subtitle : snapshot.Audio; }
        /// <summary>
        /// Returns a copy, so callers cannot change the list held by the snapshot.
        /// </summary>
        public List<Track> Tracks(bool subtitles)
        { return new List<Track>(subtitles ? snapshot.SubtitleTracks : snapshot.AudioTracks); }
        /// <summary>
        /// Appends a round-trip UTC timestamped line to Data/player.log under the base directory.
        /// Once the file exceeds 262144 bytes it is deleted and started again.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                lock (logLock)
                {
                    string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
                    Directory.CreateDirectory(folder);
                    string path = Path.Combine(folder, "player.log");
                    if (File.Exists(path) && new FileInfo(path).Length > 262144L) File.Delete(path);
                    File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
                }
            }
            catch { } // Logging must never interfere with playback.
        }
    }
    /// <summary>
    /// Keeps one Entry per kind, created on first request. The item fetch starts at once and the
    /// category fetch follows it; all callers for a kind share these tasks, and Dispose cancels
    /// them through lifetime.
    /// </summary>
    public sealed class CatalogSession : IDisposable
    {
        private readonly Api api;
        private readonly object gate = new object();
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        private bool disposed;
        private sealed class Entry
        {
            public Task<Catalog> Items;
            public Task<List<Category>> Categories;
        }

        public CatalogSession(Api api) { this.api = api; }
        public bool Contains(string kind)
        {
            lock (gate) return entries.ContainsKey(kind);
        }
        /// <summary>
        /// Creates and registers the entry inside gate, so concurrent callers for one kind share a
        /// single fetch. The entry is registered before Fetch starts, so a failure removal can find
        /// it. Observe keeps faults from going unobserved.
        /// </summary>
        private Entry Get(string kind)
        {
            lock (gate)
            {
                if (disposed) throw new OperationCanceledException();
                Entry entry;
                if (entries.TryGetValue(kind, out entry)) return entry;
                entry = new Entry();
                entries.Add(kind, entry);
                entry.Items = Fetch(kind, entry);
                entry.Categories = FetchCategories(kind, entry);
                Observe(entry.Items);
                Observe(entry.Categories);
                return entry;
            }
        }
        /// <summary>
        /// On any failure, including cancellation, removes the entry only if it is still this same
        /// object, so a newer entry is kept and the next Load retries. The rethrow gives awaiting
        /// callers the original exception.
        /// </summary>
        private async Task<Catalog> Fetch(string kind, Entry entry)
        {
            try { return await api.LoadItems(kind, lifetime.Token).ConfigureAwait(false); }
            catch
            {
                lock (gate)
                {
                    Entry value;
                    if (entries.TryGetValue(kind, out value) && ReferenceEquals(value, entry))
                        entries.Remove(kind);
                }
                throw;
            }
        }
        /// <summary>
        /// Categories are requested only after items succeed; if items fail, this task faults with
        /// the same exception.
        /// </summary>
        private async Task<List<Category>> FetchCategories(string kind, Entry entry)
        {
            await entry.Items.ConfigureAwait(false);
            return await api.Categories(kind, lifetime.Token).ConfigureAwait(false);
        }
        /// <summary>
        /// The token cancels only this caller's wait; the shared fetch keeps running.
        /// </summary>
        public Task<Catalog> Load(string kind, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return Wait(Get(kind).Items, token);
        }
        public Task<List<Category>> CategoryNames(string kind, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Entry entry = Get(kind);
            // A failed request is not kept: the next call asks the provider again.
            lock (gate)
                if (entry.Categories.IsFaulted) { entry.Categories = FetchCategories(kind, entry); Observe(entry.Categories); }
            return Wait(entry.Categories, token);
        }
        /// <summary>
        /// The continuation runs only when the task faults. Reading Exception marks the fault as
        /// observed.
        /// </summary>
        private static void Observe(Task task)
        {
            task.ContinueWith(t => { var ignored = t.Exception; },
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion |
                TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        /// <summary>
        /// Races the task against the caller's token and throws OperationCanceledException on
        /// cancellation while the task continues. A token that cannot be cancelled just awaits the
        /// task.
        /// </summary>
        private static async Task<T> Wait<T>(Task<T> task, CancellationToken token)
        {
            TaskCompletionSource<bool> cancelled = new TaskCompletionSource<bool>();
            if (token.CanBeCanceled)
            {
                using (token.Register(() => cancelled.TrySetResult(true)))
                {
                    Task first = await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false);
                    if (!ReferenceEquals(first, task)) throw new OperationCanceledException(token);
                    // If cancellation and completion happen together, cancellation is preferred.
                    token.ThrowIfCancellationRequested();
                    return await task.ConfigureAwait(false);
                }
            }
            return await task.ConfigureAwait(false);
        }
        /// <summary>
        /// Idempotent. Later Get calls throw OperationCanceledException. Cancel is called after
        /// gate is released, so continuations it runs synchronously do not execute while it is
        /// held.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                entries.Clear();
            }
            lifetime.Cancel();
        }
    }
    /// <summary>
    /// The message joins L.T text with the code; StatusCode keeps the number for callers.
    /// </summary>
    public sealed class ProviderHttpException : InvalidOperationException
    {
        public readonly int StatusCode;
        public ProviderHttpException(int code)
            : base(L.T("Sunucu yanıt vermedi (HTTP ") + code + ").") { StatusCode = code; }
    }

    public static class ConnectionDiagnostics
    {
        private static readonly object gate = new object();
        /// <summary>
        /// Only the five listed stages are written; others are ignored. Lines go to
        /// Data/connection.log, which is deleted after 131072 bytes, and failures are swallowed.
        /// </summary>
        public static void Record(string stage, int code)
        {
            if (stage != "login" && stage != "catalog" &&
                stage != "epg" && stage != "playback-state" && stage != "playback-http")
                return;
            try
            {
                lock (gate)
                {
                    string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
                    Directory.CreateDirectory(folder);
                    string path = Path.Combine(folder, "connection.log");
                    if (File.Exists(path) && new FileInfo(path).Length > 131072) File.Delete(path);
                    File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " " + stage + " " +
                        code + Environment.NewLine);
                }
            }
            catch { }
        }
        /// <summary>
        /// Finds the first 4xx or 5xx code after an HTTP status line or an "HTTP error"-style
        /// phrase; null or no match gives 0. For example, "HTTP/1.1 403 Forbidden" gives 403, "HTTP
        /// error: 200" gives 0, and "HTTP/1.1 4040" gives 0 because of the word boundary.
        /// </summary>
        public static int HttpStatus(string message)
        {
            Match match = Regex.Match(message ?? "",
                @"(?:HTTP/[12](?:\.\d)?\s+|HTTP (?:connection failure|error|status)(?:\s*[:=])?\s+)([45]\d\d)\b",
                RegexOptions.IgnoreCase);
            int code;
            return match.Success && int.TryParse(match.Groups[1].Value, out code) ? code : 0;
        }
        /// <summary>
        /// A code of 0 or less selects the first L.T text. Otherwise the code is placed between two
        /// L.T fragments, matching the 0 that HttpStatus returns when nothing is found.
        /// </summary>
        public static string PlaybackMessage(int code)
        {
            return code <= 0 ? L.T("Yayın başlamadan bağlantı kapandı. Kanal veya sunucu yanıt vermiyor.") :
                L.T("Yayın sunucusu bağlantıyı reddetti (HTTP ") + code +
                L.T("). Aynı kanalın başka uygulamada açıldığını ve hesap bilgilerini kontrol edin.");
        }
    }
}
