/*
 * The other half of DocumentWatcher: Check, which an entry's timer runs on a pool thread once its
 * events have settled. A file whose stamp (last write time, length) equals the entry's is not read
 * again. Otherwise the text is read outside the lock; a failed read is scheduled again, at most
 * ReadAttempts tries in all. New text that differs from the entry's is stored and reported; an
 * entry's first read is its baseline and is not reported.
 */
namespace Zenlenex.Files;

public sealed partial class DocumentWatcher
{
    /// <summary>
    /// Reads a settled path and calls back, outside the lock, when its text moved. A path no longer
    /// watched does nothing.
    /// </summary>
    private void Check(string path)
    {
        Entry? entry;
        (DateTime, long)? known;
        lock (_lock)
        {
            if (!_files.TryGetValue(path, out entry)) return;
            known = entry.Stamp;
        }

        (DateTime, long) stamp;
        string text;
        try
        {
            // A missing file throws on Length, so an editor's swap counts as a failed read.
            var info = new FileInfo(path);
            stamp = (info.LastWriteTimeUtc, info.Length);
            if (stamp == known) return;
            text = File.ReadAllText(path);
        }
        catch
        {
            // The file may be gone for a moment or still locked: try again later, and after the
            // last try wait for the next event. A dropped entry's timer is disposed: leave it be.
            lock (_lock)
            {
                if (_files.GetValueOrDefault(path) != entry) return;
                if (++entry.Attempts < ReadAttempts) Schedule(entry);
                else entry.Attempts = 0;
            }
            return;
        }

        lock (_lock)
        {
            // The entry may have been dropped, or dropped and added anew, while the file was read.
            if (_files.GetValueOrDefault(path) != entry) return;
            entry.Attempts = 0;
            entry.Stamp = stamp;
            if (entry.Text == text) return;
            var baseline = entry.Text is null;
            entry.Text = text;
            if (baseline) return;
        }
        _changed(path, text);
    }
}
