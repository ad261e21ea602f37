/*
 * Checks that call records are stored in and read back from the SQLite history through the history
 * service. Each test gets its own temporary folder, which serves as both the log folder and the
 * data location. The first test creates the database before using it, and the second test
 * deliberately does not.
 */
using HelixPhone.Data;
using HelixPhone.Models;
using HelixPhone.Services;
using Microsoft.Data.Sqlite;

namespace HelixPhone.Tests;

// The database lives in LocalApplicationData, which on Linux follows XDG_DATA_HOME.
public sealed class CallHistoryServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly CallHistoryService _history;

    public CallHistoryServiceTests()
    {
        // The variable is set before the service is built, so anything the service resolves from
        // the data folder points into this test's folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
        _history = new CallHistoryService(new LogService(_folder));
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, and the recursive delete
        // would then fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task CallsAreListedNewestFirstUpToTheLimitAndCleared()
    {
        AppDbContext.EnsureCreated();
        var start = new DateTime(2026, 1, 1, 9, 0, 0, DateTimeKind.Utc);
        // The records are added out of time order, so a list that merely kept insertion order
        // would give call0 and call2 instead of the expected call2 and call1.
        foreach (var minute in new[] { 0, 2, 1 })
            await _history.AddCallAsync(new CallRecord { CallId = $"call{minute}", RemoteNumber = "201", StartTime = start.AddMinutes(minute) });
        Assert.Equal(["call2", "call1"], (await _history.GetCallsAsync(2)).Select(call => call.CallId));

        await _history.ClearHistoryAsync();
        Assert.Empty(await _history.GetCallsAsync());
    }

    [Fact]
    public async Task WithoutADatabaseSavingIsOnlyLoggedButLoadingFails()
    {
        // EnsureCreated is not called here, so there are no tables. The add is still expected to
        // complete without throwing, while the read below must surface the SqliteException.
        await _history.AddCallAsync(new CallRecord { CallId = "lost" });
        await Assert.ThrowsAsync<SqliteException>(() => _history.GetCallsAsync());
    }
}
