/*
 * Tests DocumentWatcher as the start joins it: documents are read, Remembered and Watched, and
 * changed from outside on real files. Each test ends with a last outside change that must be
 * reported, so a watcher that reports nothing fails too.
 */
using System.Collections.Concurrent;
using Zenlenex.Files;

namespace Zenlenex.Tests;

public sealed class DocumentWatcherTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly ConcurrentQueue<(string Path, string Text)> _reports = new();
    private readonly DocumentWatcher _watcher;
    private readonly string _doc;

    public DocumentWatcherTests()
    {
        _watcher = new DocumentWatcher((path, text) => _reports.Enqueue((path, text)));
        _doc = Open("doc.txt");
        _watcher.Watch([_doc]);
        // The watcher starts a moment after Watch returns: a first change, once reported, shows it runs.
        WaitFor(_doc, "ready");
        _reports.Clear();
    }

    private string Open(string name)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, "opened");
        _watcher.Remember(path, File.ReadAllText(path));
        return path;
    }

    /// <summary>Changes a file from outside and polls until that change is reported.</summary>
    private void WaitFor(string path, string text)
    {
        File.WriteAllText(path, text);
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!_reports.Contains((path, text)) && DateTime.UtcNow < deadline)
            Thread.Sleep(50);
    }

    /// <summary>
    /// Leaves time for any report still due (the wait can only let a wrong one show), then waits
    /// for one more change from outside and returns all reports.
    /// </summary>
    private (string, string)[] ReportsUpTo(string path, string text)
    {
        Thread.Sleep(1500);
        WaitFor(path, text);
        return _reports.ToArray();
    }

    [Fact]
    public void BurstOfWritesGivesOneReportWithTheFinalText()
    {
        // Writes well inside one Settle interval of each other, as an editor's save gives them.
        for (var i = 1; i <= 5; i++)
        {
            File.WriteAllText(_doc, "draft " + i);
            Thread.Sleep(30);
        }

        Assert.Equal([(_doc, "draft 5"), (_doc, "outside")], ReportsUpTo(_doc, "outside"));
    }

    [Fact]
    public void RememberedTextIsNotReported()
    {
        File.WriteAllText(_doc, "saved by the app");
        _watcher.Remember(_doc, "saved by the app");

        Assert.Equal([(_doc, "outside")], ReportsUpTo(_doc, "outside"));
    }

    [Fact]
    public void DroppedPathReportsNoMore()
    {
        var other = Open("other.txt");
        _watcher.Watch([other]);
        File.WriteAllText(_doc, "changed after close");

        Assert.Equal([(other, "outside")], ReportsUpTo(other, "outside"));
    }
}
