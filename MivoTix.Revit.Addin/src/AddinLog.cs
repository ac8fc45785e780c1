using System;
using System.IO;

namespace MivoTix.Revit.Addin;

/// <summary>
/// Appends to a log inside the user's local app data, one file per day. Log files
/// older than two weeks are removed when the log is created.
/// </summary>
internal sealed class AddinLog
{
    /// <summary>
    /// Log files sit in LocalApplicationData under MivoTix\RevitAddin\logs, so each Windows user
    /// keeps their own.
    /// </summary>
    private readonly string _folder;
    private readonly string _year;
    private readonly object _gate = new();

    public AddinLog(string year)
    {
        _year = year;
        _folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MivoTix", "RevitAddin", "logs");

        try
        {
            Directory.CreateDirectory(_folder);
            foreach (var file in Directory.GetFiles(_folder, "addin-*.log"))
            {
                // Age goes by last write time, so a file is removed fourteen days after its last
                // line, counted in UTC.
                var expired = File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-14);
                if (expired) File.Delete(file);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unwritable log folder must not stop the link from starting.
        }
    }

    public string Folder => _folder;

    public void Info(string text) => Write("INFO", text);

    public void Warn(string text) => Write("WARN", text);

    public void Error(string text, Exception e) => Write("ERROR", $"{text}: {e}");

    private void Write(string level, string text)
    {
        try
        {
            // One lock per log keeps lines from the accept loop, pipe workers and Revit's thread
            // from interleaving in the file.
            lock (_gate)
            {
                // The file name is taken on each write, so a session that runs past midnight moves
                // on to the next day's file.
                var file = Path.Combine(_folder, $"addin-{DateTime.Now:yyyyMMdd}.log");
                // Each line carries the Revit year, so logs from different Revit versions can be
                // told apart, e.g. "14:03:07.412 INFO [2025] ...".
                var line = $"{DateTime.Now:HH:mm:ss.fff} {level} [{_year}] {text}";
                File.AppendAllText(file, line + Environment.NewLine);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A lost line is not worth breaking a push.
        }
    }
}
