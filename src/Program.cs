/*
 * Starts Zenlenex as a console program. It joins the install identity, the update service, the
 * document watcher and the macOS open-files hook, opens each file named on the command line,
 * prints the update check's result, then obeys one command a line from standard input until
 * "quit" or the end of input.
 */
using Zenlenex.Files;
using Zenlenex.Platform;
using Zenlenex.Updates;

namespace Zenlenex;

/// <summary>The start: opens documents and keeps them watched, and offers the update.</summary>
internal static class Program
{
    private static async Task Main(string[] args)
    {
        var version = typeof(Program).Assembly.GetName().Version!.ToString(3);
        var identity = new InstallIdentity(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenlenex"));
        // This program has no licence component, so the licence status and trial dates go empty.
        var updates = new UpdateService(version, () => new InstallReport(identity.InstallId, "", "", ""));
        var watcher = new DocumentWatcher((path, text) => Console.WriteLine($"{path} changed on disk:\n{text}"));
        var open = new HashSet<string>();

        void Open(string path)
        {
            path = Path.GetFullPath(path);
            try { watcher.Remember(path, File.ReadAllText(path)); }
            catch (Exception e) { Console.WriteLine($"Couldn't open {path}: {e.Message}"); return; }
            lock (open) { open.Add(path); watcher.Watch(open); }
        }

        foreach (var arg in args) Open(arg);
        MacOpenFiles.Install(Open);

        var check = await updates.CheckAsync();
        Console.WriteLine(check.Error ?? (check.UpdateAvailable
            ? $"Version {check.Manifest.Version} is available: {check.Manifest.NotesUrl}"
            : $"Zenlenex {version} is up to date."));

        while (Console.ReadLine()?.Trim() is { } line && line != "quit")
        {
            var parts = line.Split(' ', 2, StringSplitOptions.TrimEntries);
            switch (parts)
            {
                case ["open", var path]:
                    Open(path);
                    break;
                case ["close", var path]:
                    lock (open) { open.Remove(Path.GetFullPath(path)); watcher.Watch(open); }
                    break;
                case ["check"]:
                    watcher.CheckAll();
                    break;
                case ["update"] when !check.UpdateAvailable:
                    Console.WriteLine("There is no update.");
                    break;
                case ["update"]:
                    try { Console.WriteLine("Installer saved to " + await updates.DownloadAsync(check.Manifest, new PrintedProgress())); }
                    catch (UpdateException e) { Console.WriteLine(e.Message); }
                    break;
                default:
                    Console.WriteLine("Commands: open PATH, close PATH, check, update, quit");
                    break;
            }
        }
    }

    /// <summary>
    /// Prints download progress as it is reported; Progress would post it to the pool, out of order.
    /// </summary>
    private sealed class PrintedProgress : IProgress<double>
    {
        public void Report(double value) => Console.WriteLine($"Downloading: {value:P0}");
    }
}
