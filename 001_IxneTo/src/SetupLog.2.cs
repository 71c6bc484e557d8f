/*
 * Creates a new servicing log file for each run, writing a marker line and a timestamp, and
 * deletes all but the two newest earlier logs it recognises as its own. A file counts as owned
 * only if it is not a reparse point, its name matches the timestamp-and-GUID pattern, and its
 * first line is the marker. Write adds each line under a lock, and AutoFlush flushes it at once.
 */
namespace IxneTo;

using System.Text.RegularExpressions;

internal sealed class SetupLog : IDisposable
{
    private const string Marker = "Legends Setup servicing log v1";
    private readonly StreamWriter writer;
    internal string Path { get; }
    internal SetupLog(string root)
    {
        // Walks every existing ancestor and refuses to log if any of them is a reparse point.
        for (var directory = new DirectoryInfo(root); directory is not null; directory = directory.Parent)
            if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Setup log directory is redirected.");
        Directory.CreateDirectory(root);
        Path = System.IO.Path.Combine(root, $"Legends-Setup-{DateTime.UtcNow:yyyyMMdd-HHmmssfff}-{Guid.NewGuid():N}.log");
        // CreateNew fails instead of overwriting if the name already exists.
        writer = new StreamWriter(new FileStream(Path, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { AutoFlush = true };
        writer.WriteLine(Marker); writer.WriteLine(DateTimeOffset.Now.ToString("O"));
        try
        {
            // Names start with a UTC stamp, so ordinal descending order is newest first. ToArray
            // finishes the listing before any deletion, and Skip(2) keeps two logs besides the
            // current one.
            foreach (var old in Directory.EnumerateFiles(root, "Legends-Setup-*.log").Where(p => p != Path && Owned(p)).OrderByDescending(System.IO.Path.GetFileName, StringComparer.Ordinal).ToArray().Skip(2))
                File.Delete(old);
        }
        catch { writer.Dispose(); throw; }
    }
    private static bool Owned(string path)
    {
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) return false;
        if (!Regex.IsMatch(System.IO.Path.GetFileName(path), @"^Legends-Setup-\d{8}-\d{9}-[0-9a-f]{32}\.log$")) return false;
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadLine() == Marker;
    }
    internal void Write(string message) { lock (writer) writer.WriteLine($"{DateTimeOffset.Now:O} {message}"); }
    public void Dispose() => writer.Dispose();
}
