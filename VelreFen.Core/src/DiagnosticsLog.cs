/*
 * Appends timestamped, level-tagged and redacted lines to one log file under local application
 * data, and reads recent or full text back. Every write and read first calls EnsureLogReady, which
 * creates the folder and rotates an oversized file, keeping one older copy. A single lock
 * serializes rotation and appends across threads. Write failures are swallowed, and read failures
 * come back as a message string instead of an exception.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace VelreFen.Core;

public static partial class DiagnosticsLog
{
    /// <summary>
    /// 8 MiB is 8,388,608 bytes. Size is checked before each write, so the file can pass this limit
    /// by one message before it rotates.
    /// </summary>
    private const long MaxLogBytes = 8L * 1024 * 1024;
    private static readonly object SyncRoot = new();

    public static string DirectoryPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Callero",
        "Logs");

    public static string FilePath { get; } = Path.Combine(DirectoryPath, "diagnostics.log");

    public static void StartSession()
    {
        EnsureLogReady();
        Info(new string('=', 60));
        Info("Callero session started");
        Info($"UTC: {DateTimeOffset.UtcNow:O}");
        Info($"Local: {DateTimeOffset.Now:O}");
        Info($"OS: {RuntimeInformation.OSDescription}");
        Info($"Architecture: process={RuntimeInformation.ProcessArchitecture}, os={RuntimeInformation.OSArchitecture}");
        Info($"ProcessPath: {Environment.ProcessPath}");
        Info($"User: {Environment.UserName}");
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? exception = null)
    {
        var builder = new StringBuilder(message);
        if (exception is not null)
        {
            builder.AppendLine();
            builder.Append(exception);
        }
        Write("ERROR", builder.ToString());
    }

    public static void Section(string title) => Info($"--- {title} ---");

    public static string ReadRecentText(int maxLines = 220)
    {
        try
        {
            EnsureLogReady();
            if (!File.Exists(FilePath)) return string.Empty;
            return string.Join(Environment.NewLine, ReadLastLines(FilePath, maxLines));
        }
        catch (Exception ex)
        {
            return $"Could not read diagnostics log: {ex.Message}";
        }
    }

    public static string ReadAllText()
    {
        try
        {
            EnsureLogReady();
            return File.Exists(FilePath) ? File.ReadAllText(FilePath, Encoding.UTF8) : string.Empty;
        }
        catch (Exception ex)
        {
            return $"Could not read diagnostics log: {ex.Message}";
        }
    }

    public static void FileTail(string title, string path, int maxLines = 160)
    {
        try
        {
            if (!File.Exists(path))
            {
                Info($"{title}: file not found at {path}");
                return;
            }
            var text = string.Join(Environment.NewLine, ReadLastLines(path, maxLines));
            // The tail goes through Info and Write, so the redaction there also applies to the
            // copied file content.
            Info($"{title}: {path}\n{text}");
        }
        catch (Exception ex)
        {
            Error($"{title}: failed to read {path}", ex);
        }
    }

    public static string RedactSensitive(string? value)
    {
        // Null or whitespace input is returned unchanged.
        if (string.IsNullOrWhiteSpace(value)) return value!;
        // The case-insensitive multiline match masks everything after "PrivateKey =" or
        // "PresharedKey =" on that line; only spaces and tabs are skipped, so a blank key never
        // swallows the next line.
        var redacted = SensitiveLineRegex().Replace(value, "$1 = ******");
        // The second pass masks runs of 40 or more base64 characters with up to two '=' that are
        // not part of a longer run, such as a 44-character key ending in '='.
        redacted = Base64KeyRegex().Replace(redacted, "******");
        return redacted;
    }

    private static void Write(string level, string message)
    {
        try
        {
            EnsureLogReady();
            // The line breaks CR LF and lone CR become LF first, so that every line of a
            // multi-line message, such as an exception trace, gets its own timestamp and level
            // prefix.
            var lines = RedactSensitive(message)
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n')
                .Split('\n');
            var builder = new StringBuilder();
            // Every line of one message shares a single timestamp.
            var timestamp = DateTimeOffset.Now.ToString("O");
            foreach (var line in lines)
            {
                builder.Append(timestamp)
                    .Append(" [")
                    .Append(level)
                    .Append("] ")
                    .AppendLine(line);
            }
            // The lock shares SyncRoot with rotation, so an append never lands between the copy
            // and the truncation.
            lock (SyncRoot)
            {
                File.AppendAllText(FilePath, builder.ToString(), Encoding.UTF8);
            }
        }
        catch
        {
            // Never let diagnostics disrupt the application path.
        }
    }

    private static void EnsureLogReady()
    {
        lock (SyncRoot)
        {
            Directory.CreateDirectory(DirectoryPath);
            if (!File.Exists(FilePath)) return;
            var info = new FileInfo(FilePath);
            if (info.Length <= MaxLogBytes) return;
            var previous = Path.Combine(DirectoryPath, "diagnostics.previous.log");
            // The copy overwrites any earlier previous log, then the live file is emptied in place
            // rather than moved.
            File.Copy(FilePath, previous, overwrite: true);
            File.WriteAllText(FilePath, string.Empty, Encoding.UTF8);
        }
    }

    private static IEnumerable<string> ReadLastLines(string path, int maxLines)
    {
        // The whole file is still read, but the queue keeps only the newest maxLines lines in
        // order.
        var queue = new Queue<string>(Math.Max(1, maxLines));
        foreach (var line in File.ReadLines(path))
        {
            if (queue.Count == maxLines) queue.Dequeue();
            queue.Enqueue(line);
        }
        return queue;
    }

    [GeneratedRegex(@"(?im)^[ \t]*(PrivateKey|PresharedKey)[ \t]*=[ \t]*.+$")]
    private static partial Regex SensitiveLineRegex();

    [GeneratedRegex(@"(?<![A-Za-z0-9+/=])[A-Za-z0-9+/]{40,}={0,2}(?![A-Za-z0-9+/=])")]
    private static partial Regex Base64KeyRegex();
}
