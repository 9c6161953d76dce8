using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace VelreFen.Core;

public static partial class DiagnosticsLog
{
    private const long MaxLogBytes = 8L * 1024L * 1024L;
    private static readonly object SyncRoot = new();

    public static string DirectoryPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Callero",
        "Logs");

    public static string FilePath { get; } = Path.Combine(DirectoryPath, "diagnostics.log");

    public static void StartSession()
    {
        EnsureLogReady();
        Info("============================================================");
        Info("Callero session started");
        Info($"UTC: {DateTimeOffset.UtcNow:O}");
        Info($"Local: {DateTimeOffset.Now:O}");
        Info("OS: " + System.Runtime.InteropServices.RuntimeInformation.OSDescription);
        Info($"Architecture: process={System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}, os={System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}");
        Info("ProcessPath: " + Environment.ProcessPath);
        Info("User: " + Environment.UserName);
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? exception = null)
    {
        var text = message;
        if (exception is not null)
        {
            text += Environment.NewLine + exception;
        }

        Write("ERROR", text);
    }

    public static void Section(string title) => Info("--- " + title + " ---");

    /// <summary>
    /// Read failures come back as message text rather than exceptions, so callers can show the
    /// result directly.
    /// </summary>
    public static string ReadRecentText(int maxLines = 220)
    {
        try
        {
            EnsureLogReady();
            if (!File.Exists(FilePath))
            {
                return string.Empty;
            }

            return string.Join(Environment.NewLine, ReadLastLines(FilePath, maxLines));
        }
        catch (Exception ex)
        {
            return "Could not read diagnostics log: " + ex.Message;
        }
    }

    public static string ReadAllText()
    {
        try
        {
            EnsureLogReady();
            return File.Exists(FilePath) ? File.ReadAllText(FilePath, System.Text.Encoding.UTF8) : string.Empty;
        }
        catch (Exception ex)
        {
            return "Could not read diagnostics log: " + ex.Message;
        }
    }

    public static void FileTail(string title, string path, int maxLines = 160)
    {
        try
        {
            if (!File.Exists(path))
            {
                Info(title + ": file not found at " + path);
                return;
            }

            var text = string.Join(Environment.NewLine, ReadLastLines(path, maxLines));
            // The tail text passes through Write, so secrets in the file being tailed are masked
            // too.
            Info($"{title}: {path}\n{text}");
        }
        catch (Exception ex)
        {
            Error(title + ": failed to read " + path, ex);
        }
    }

    public static string RedactSensitive(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        // Masks whole lines first, so a key-value line keeps its key name and loses only its value
        // before the generic base64 masking runs.
        var redacted = SensitiveLineRegex().Replace(value, "$1 = ******");
        redacted = Base64KeyRegex().Replace(redacted, "******");
        return redacted;
    }

    private static void Write(string level, string message)
    {
        try
        {
            EnsureLogReady();
            // Redaction happens before splitting, so a sensitive line inside a multi-line message
            // is still matched by the multiline regex.
            var ready = RedactSensitive(message);
            // Every embedded line gets its own timestamp and level prefix, so multi-line exception
            // text stays readable line by line.
            var lines = ready.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var builder = new System.Text.StringBuilder();
            var timestamp = DateTimeOffset.Now.ToString("O");
            foreach (var line in lines)
            {
                builder.Append(timestamp).Append(" [").Append(level).Append("] ").AppendLine(line);
            }

            // Appends share the rotation lock, so a write and a rotation in this process cannot
            // run at the same time.
            lock (SyncRoot)
            {
                File.AppendAllText(FilePath, builder.ToString(), System.Text.Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never break the product flow.
        }
    }

    private static void EnsureLogReady()
    {
        lock (SyncRoot)
        {
            Directory.CreateDirectory(DirectoryPath);
            if (!File.Exists(FilePath))
            {
                return;
            }

            var info = new FileInfo(FilePath);
            // The check runs before a write, so the file may grow past 8 MiB by one message before
            // it is rotated.
            if (info.Length <= MaxLogBytes)
            {
                return;
            }

            // Only one older file is kept; each rotation overwrites it, so the log and its backup
            // together stay near twice MaxLogBytes.
            var previous = Path.Combine(DirectoryPath, "diagnostics.previous.log");
            File.Copy(FilePath, previous, overwrite: true);
            File.WriteAllText(FilePath, string.Empty, System.Text.Encoding.UTF8);
        }
    }

    private static IEnumerable<string> ReadLastLines(string path, int maxLines)
    {
        var queue = new Queue<string>(Math.Max(1, maxLines));
        foreach (var line in File.ReadLines(path))
        {
            // Keeps only the last maxLines lines while streaming, so memory stays bounded whatever
            // the file size; maxLines of zero or less is not guarded here.
            if (queue.Count == maxLines)
            {
                queue.Dequeue();
            }

            queue.Enqueue(line);
        }

        return queue;
    }

    [GeneratedRegex("(?im)^\\s*(PrivateKey|PresharedKey)\\s*=\\s*.+$")]
    private static partial Regex SensitiveLineRegex();

    /// <summary>
    /// Masks any standalone run of 40 or more base64 characters, padded or not, so keys that appear
    /// outside a PrivateKey or PresharedKey line are still hidden.
    /// </summary>
    [GeneratedRegex("(?<![A-Za-z0-9+/=])[A-Za-z0-9+/]{40,}={0,2}(?![A-Za-z0-9+/=])")]
    private static partial Regex Base64KeyRegex();
}
