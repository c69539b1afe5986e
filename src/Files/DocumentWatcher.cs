/*
 * Tracks the paths of open documents, holding for each an Entry with its last known text, a
 * FileSystemWatcher on its directory and a one-shot timer. File events, watcher errors, new
 * watches and CheckAll all funnel into Schedule. Schedule restarts the entry's timer, so a burst
 * of events yields one Check of that path, a Settle interval after the last event. Remember stores
 * text the app obtained itself and clears the entry's stamp. Every dictionary access happens under
 * _lock, and keys are full paths compared by the platform's case rule.
 */
namespace Zenlenex.Files;

/// <summary>
/// Keeps a quiet eye on the files Zenlenex is showing, and announces when one changed from under
/// the app.
/// </summary>
public sealed partial class DocumentWatcher
{
    /// <summary>Windows compares paths without case.</summary>
    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    /// <summary>
    /// A change arrives as several events and a save can land before its last byte, so a burst is
    /// settled into one read of the finished file.
    /// </summary>
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(300);

    private const int ReadAttempts = 5;

    private readonly Action<string, string> _changed;
    /// <summary>
    /// Keyed by full path with PathComparer, so "C:\Doc.md" and "c:\doc.md" share one entry on
    /// Windows but would be two entries elsewhere.
    /// </summary>
    private readonly Dictionary<string, Entry> _files = new(PathComparer);
    private readonly object _lock = new();

    public DocumentWatcher(Action<string, string> changed)
    {
        _changed = changed;
    }

    /// <summary>
    /// Records what a path holds right now, so it is never reported as changed. For a save, or any
    /// read the watcher did not do itself.
    /// </summary>
    public void Remember(string path, string text)
    {
        lock (_lock)
        {
            // This can create an entry for a path that isn't watched; the next Watch call drops it
            // unless that path is in its list.
            var entry = GetOrAdd(path);
            entry.Text = text;
            entry.Stamp = null;
        }
    }

    /// <summary>
    /// Watches exactly these files, dropping the rest. Only open documents are worth watching, so a
    /// closed file stops generating events.
    /// </summary>
    public void Watch(IEnumerable<string> paths)
    {
        // Null or empty paths are ignored, and the rest are normalized with GetFullPath, so
        // relative and absolute spellings of one file collapse into one key.
        var wanted = new HashSet<string>(paths
            .Where(p => !string.IsNullOrEmpty(p))
            .Select(Path.GetFullPath), PathComparer);

        lock (_lock)
        {
            // ToList snapshots the keys so entries can be removed during the loop; removing an
            // entry disposes its watcher and timer.
            foreach (var gone in _files.Keys.Where(p => !wanted.Contains(p)).ToList())
            {
                _files[gone].Dispose();
                _files.Remove(gone);
            }

            foreach (var path in wanted)
            {
                var entry = GetOrAdd(path);
                // Only entries without a watcher get one, plus a first scheduled check, so
                // repeating Watch with the same paths does nothing new. An entry whose watcher
                // couldn't be created stays null and is retried on every Watch call.
                if (entry.Watcher == null)
                {
                    entry.Watcher = CreateWatcher(path);
                    Schedule(entry);
                }
            }
        }
    }

    /// <summary>Reads every watched file and reports the ones that moved.</summary>
    public void CheckAll()
    {
        lock (_lock)
        {
            // Entries without a watcher are scheduled too, so CheckAll is the only way such a file
            // gets rechecked.
            foreach (var entry in _files.Values)
                Schedule(entry);
        }
    }

    private Entry GetOrAdd(string path)
    {
        path = Path.GetFullPath(path);
        if (!_files.TryGetValue(path, out var entry))
        {
            entry = new Entry(path);
            _files[path] = entry;
        }
        return entry;
    }

    private FileSystemWatcher? CreateWatcher(string path)
    {
        try
        {
            // The directory, not the file: editors save by writing a copy and renaming it over, and
            // a watcher on the file itself would watch the file that was just replaced.
            var watcher = new FileSystemWatcher(Path.GetDirectoryName(path)!, Path.GetFileName(path))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };

            // Handlers capture the full path and look it up again under the lock, so an event that
            // arrives after the entry was removed does nothing.
            void Nudge(object? _, FileSystemEventArgs _e) => Schedule(path);
            watcher.Changed += Nudge;
            watcher.Created += Nudge;
            watcher.Renamed += (_, _e) => Schedule(path);
            watcher.Error += (_, _e) => Schedule(path);      // an overflow: re-check this file

            watcher.EnableRaisingEvents = true;
            return watcher;
        }
        catch
        {
            // A missing directory or any other failure leaves the path unwatched rather than
            // failing Watch.
            return null;
        }
    }

    private void Schedule(string path)
    {
        lock (_lock)
        {
            if (_files.TryGetValue(path, out var entry))
                Schedule(entry);
        }
    }

    private void Schedule(Entry entry)
    {
        // The timer is created idle and reused. Change restarts the countdown on every call, so
        // events at 0, 100 and 250 ms produce one Check at 550 ms, run on a pool thread outside
        // the lock.
        entry.Timer ??= new Timer(_ => Check(entry.Path), null, Timeout.Infinite, Timeout.Infinite);
        entry.Timer.Change(Settle, Timeout.InfiniteTimeSpan);
    }

    private sealed class Entry : IDisposable
    {
        public Entry(string path) => Path = path;

        public string Path { get; }
        public string? Text { get; set; }
        public (DateTime, long)? Stamp { get; set; }
        public int Attempts { get; set; }
        public FileSystemWatcher? Watcher { get; set; }
        public Timer? Timer { get; set; }

        /// <summary>
        /// Called when an entry is dropped from the watch list; it stops both file events and any
        /// pending check.
        /// </summary>
        public void Dispose()
        {
            Watcher?.Dispose();
            Timer?.Dispose();
        }
    }
}
