/*
 * Reads and writes call records through a new AppDbContext for each operation, so no context
 * outlives a call. Loading and clearing log errors and rethrow them, but adding only logs, so a
 * failed save never reaches the caller.
 */
using System.Collections.Generic;
using HelixPhone.Data;
using HelixPhone.Models;
using Microsoft.EntityFrameworkCore;

namespace HelixPhone.Services;

public class CallHistoryService
{
    private readonly LogService _log;

    public CallHistoryService(LogService log)
    {
        _log = log;
    }

    public async Task<List<CallRecord>> GetCallsAsync(int limit = 200)
    {
        try
        {
            await using var db = new AppDbContext();
            // Newest first by StartTime, at most limit rows; the default is 200.
            return await db.CallRecords
                .OrderByDescending(c => c.StartTime)
                .Take(limit)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _log.Error("Error loading call history", ex);
            throw;
        }
    }

    public async Task AddCallAsync(CallRecord record)
    {
        try
        {
            await using var db = new AppDbContext();
            db.CallRecords.Add(record);
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _log.Error("Error saving call record", ex);
        }
    }

    public async Task ClearHistoryAsync()
    {
        try
        {
            await using var db = new AppDbContext();
            // Passing the DbSet loads every record and marks it deleted; SaveChangesAsync then
            // issues the deletes.
            db.CallRecords.RemoveRange(db.CallRecords);
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _log.Error("Error clearing call history", ex);
            throw;
        }
    }
}
