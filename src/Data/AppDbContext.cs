/*
 * The call history database: one SQLite file beside the settings, in
 * LocalApplicationData/HelixPhone. EnsureCreated builds it on start when it is missing.
 */
using System.IO;
using HelixPhone.Models;
using Microsoft.EntityFrameworkCore;

namespace HelixPhone.Data;

public class AppDbContext : DbContext
{
    public DbSet<CallRecord> CallRecords => Set<CallRecord>();

    public static void EnsureCreated()
    {
        using var db = new AppDbContext();
        db.Database.EnsureCreated();
    }

    protected override void OnConfiguring(DbContextOptionsBuilder options)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HelixPhone");
        Directory.CreateDirectory(folder);
        options.UseSqlite($"Data Source={Path.Combine(folder, "history.db")}");
    }
}
