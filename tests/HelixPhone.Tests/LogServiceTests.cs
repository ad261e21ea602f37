/*
 * Drives the log service with a fixed, movable clock and a temporary folder. The tests check daily
 * segment names, gating of debug lines, rollover by size, pruning by age, the support bundle and
 * the fallback folder. Every test reads the files directly after writing, so each write must reach
 * the disk before the call returns.
 */
using System.IO.Compression;
using HelixPhone.Services;

namespace HelixPhone.Tests;

public sealed class LogServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// This is a field rather than a constant because the clock lambda in Log reads it on every
    /// call; advancing it moves the service to a new day.
    /// </summary>
    private DateTime _now = new(2026, 3, 20, 9, 0, 0, DateTimeKind.Utc);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// The same folder is passed as both the primary and the fallback location, and the clock is
    /// injected so the date in the file names is predictable.
    /// </summary>
    private LogService Log() => new(_folder, _folder, () => _now);
    private string Segment(string name) => Path.Combine(_folder, name);

    [Fact]
    public void LinesGoToTheDaysSegmentAndDebugOnlyBeforeTheDeadline()
    {
        var log = Log();
        log.Log("first");
        // No diagnostic deadline is set yet, so this debug line must be dropped.
        log.Debug("hidden");
        // A deadline one hour after the current clock time lets debug lines through until that
        // time.
        log.SetDiagnosticDeadline(_now.AddHours(1));
        log.Debug("shown");
        var text = File.ReadAllText(Segment("phone-20260320-00000.log"));
        Assert.Contains("2026-03-20 09:00:00.000Z [INFO] first", text);
        Assert.Contains("[DEBUG] shown", text);
        Assert.DoesNotContain("hidden", text);

        // A clock one day later must open a new segment named for 2026-03-21 instead of appending
        // to the previous day's file.
        _now = _now.AddDays(1);
        log.Warn("next day");
        Assert.Contains("[WARN] next day", File.ReadAllText(Segment("phone-20260321-00000.log")));
    }

    [Fact]
    public void AFullSegmentRollsOverToTheNext()
    {
        // The existing segment is 10 bytes short of 10 MiB, so adding the line would push it past
        // that size. It must stay unchanged, and the line must start segment 00001.
        File.WriteAllBytes(Segment("phone-20260320-00000.log"), new byte[10 * 1024 * 1024 - 10]);
        Log().Log("overflow");
        Assert.Equal(10 * 1024 * 1024 - 10, new FileInfo(Segment("phone-20260320-00000.log")).Length);
        Assert.Contains("overflow", File.ReadAllText(Segment("phone-20260320-00001.log")));
    }

    [Fact]
    public void FilesFourteenDaysOldArePruned()
    {
        // On 2026-03-20, the file dated 0306 is 14 days old and must be removed, while the one
        // dated 0307 must stay. The helix_ file is also expected to go, but notes.log, which has
        // no date in its name, must stay.
        foreach (var name in new[] { "phone-20260306-00000.log", "phone-20260307-00000.log", "helix_20260301.log", "notes.log" })
            File.WriteAllText(Segment(name), "old");
        Log().Log("today");
        Assert.Equal(["notes.log", "phone-20260307-00000.log", "phone-20260320-00000.log"],
            Directory.GetFiles(_folder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void SupportBundleHoldsOnlyTheSegments()
    {
        var log = Log();
        log.Log("for support");
        // Another .log file in the folder must not be included in the bundle.
        File.WriteAllText(Segment("notes.log"), "private");
        var bundle = Path.Combine(_folder, "support.zip");
        log.ExportSupportBundle(bundle);
        using var archive = ZipFile.OpenRead(bundle);
        Assert.Equal("phone-20260320-00000.log", Assert.Single(archive.Entries).Name);
    }

    [Fact]
    public void AnUnwritableFolderFallsBack()
    {
        var blocked = Segment("blocked");
        // A plain file at this path means it cannot be used as a log directory, so the line must
        // land in the fallback folder instead.
        File.WriteAllText(blocked, "");
        var fallback = Path.Combine(_folder, "fallback");
        new LogService(blocked, fallback, () => _now).Log("kept");
        Assert.Contains("kept", File.ReadAllText(Path.Combine(fallback, "phone-20260320-00000.log")));
    }
}
