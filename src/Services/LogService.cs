/*
 * Writes timestamped log lines to daily files, which roll over into numbered segments of at most
 * 10 MiB. It deletes files 14 or more days old and packs the segments into a zip for support.
 * Write serializes each append under a static lock shared by all instances. On a file-system
 * failure, it switches to the fallback folder for good and tries once more, dropping the line if
 * that also fails. Debug lines are written only before the deadline set by SetDiagnosticDeadline.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace HelixPhone.Services;

public sealed class LogService
{
    private const long MaxBytes = 10 * 1024 * 1024;
    private static readonly object Gate = new();
    private static readonly Regex Segment = new(@"^phone-(\d{8})-(\d{5})\.log$", RegexOptions.CultureInvariant);
    private readonly string _fallback;
    private readonly Func<DateTime> _utcNow;
    private string _directory;
    private DateOnly? _lastCleanup;
    /// <summary>
    /// Holds the ticks of the UTC deadline for debug output; zero means debug lines are dropped.
    /// </summary>
    private long _diagnosticUntil;

    public LogService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HelixPhone", "logs"),
            Path.Combine(Path.GetTempPath(), "HelixPhone", "logs"), () => DateTime.UtcNow) { }

    internal LogService(string directory)
        : this(directory, directory, () => DateTime.UtcNow) { }

    internal LogService(string primary, string fallback, Func<DateTime> utcNow)
    {
        _directory = primary;
        _fallback = fallback;
        _utcNow = utcNow;
    }

    internal void SetDiagnosticDeadline(DateTime? until)
        => Interlocked.Exchange(ref _diagnosticUntil, until?.Ticks ?? 0);

    internal void Log(string message) => Write("INFO", message);
    internal void Error(string message) => Write("ERROR", message);
    internal void Warn(string message) => Write("WARN", message);

    internal void Debug(string message)
    {
        if (_utcNow().Ticks >= Interlocked.Read(ref _diagnosticUntil))
            return;
        Write("DEBUG", message);
    }

    /// <summary>
    /// Only the exception type name is logged, not its message or stack.
    /// </summary>
    internal void Error(string operation, Exception error) => Error(operation + ": " + error.GetType().Name);
    internal void Warn(string operation, Exception error) => Warn(operation + ": " + error.GetType().Name);

    private void Write(string level, string message)
    {
        lock (Gate)
        {
            var now = _utcNow();
            var text = FormattableString.Invariant($"{now:yyyy-MM-dd HH:mm:ss.fff}Z [{level}] {message}{Environment.NewLine}");
            var bytes = Encoding.UTF8.GetBytes(text);
            // A single line larger than a whole segment is dropped, because no segment could hold
            // it.
            if (bytes.Length > MaxBytes)
                return;
            try { Append(now, bytes); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _directory = _fallback;
                // Clearing the cleanup date makes the next append prune the fallback folder as
                // well.
                _lastCleanup = null;
                try { Append(now, bytes); }
                catch (Exception retry) when (retry is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    private void Append(DateTime now, byte[] bytes)
    {
        Directory.CreateDirectory(_directory);
        var today = DateOnly.FromDateTime(now);
        if (_lastCleanup != today)
        {
            Prune(today);
            _lastCleanup = today;
        }
        var prefix = FormattableString.Invariant($"phone-{now:yyyyMMdd}-");
        // Today's highest sequence is found by comparing names as text. This matches numeric order
        // because the sequence is zero-padded to five digits.
        var latest = Directory.EnumerateFiles(_directory, prefix + "*.log")
            .Select(Path.GetFileName)
            .Where(name => name is not null && Segment.IsMatch(name))
            .Max();
        var sequence = latest is null ? 0 : int.Parse(Segment.Match(latest).Groups[2].Value, CultureInfo.InvariantCulture);
        while (true)
        {
            var name = FormattableString.Invariant($"{prefix}{sequence:D5}.log");
            using var stream = new FileStream(Path.Combine(_directory, name), FileMode.Append, FileAccess.Write, FileShare.Read);
            // When the current segment cannot take the whole line, the next sequence number is
            // tried, which creates a new file; a line is never split across segments.
            if (stream.Length + bytes.Length <= MaxBytes)
            {
                stream.Write(bytes);
                return;
            }
            sequence++;
        }
    }

    private void Prune(DateOnly today)
    {
        foreach (var path in Directory.EnumerateFiles(_directory, "*.log"))
        {
            var name = Path.GetFileName(path);
            var match = Segment.Match(name);
            var legacy = Regex.Match(name, @"^helix_(\d{8})\.log$");
            // Names that match neither pattern fail to parse and are kept. A file is deleted when
            // its date is 14 or more days before today, so on day 20 a day-6 file is deleted and a
            // day-7 file stays.
            if (!DateOnly.TryParseExact(match.Success ? match.Groups[1].Value : legacy.Groups[1].Value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) || date > today.AddDays(-14))
                continue;
            File.Delete(path);
        }
    }

    public void ExportSupportBundle(string destination)
    {
        // The zip is built in a uniquely named temporary file and then moved over or into place.
        // The final delete removes that temporary file if a step failed.
        var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(_directory);
                Prune(DateOnly.FromDateTime(_utcNow()));
                using var archive = ZipFile.Open(temp, ZipArchiveMode.Create);
                foreach (var path in Directory.EnumerateFiles(_directory, "phone-*.log").Order())
                {
                    var name = Path.GetFileName(path);
                    // Reparse points and names outside the segment pattern are left out of the
                    // zip.
                    if (!Segment.IsMatch(name) || File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) continue;
                    archive.CreateEntryFromFile(path, name);
                }
            }
            if (File.Exists(destination))
                File.Replace(temp, destination, null);
            else
                File.Move(temp, destination);
        }
        finally { File.Delete(temp); }
    }
}
