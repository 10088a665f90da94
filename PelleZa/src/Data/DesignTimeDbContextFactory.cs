using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Hosting;
using PelleZa.Data;
using System.IO;

namespace PelleZa.Data;

/// <summary>
/// Design-time factory for creating WelvarenDbContext during EF migrations
/// Required when using AddDbContext with dependency injection
/// </summary>
public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<WelvarenDbContext>
{
    /// <summary>
    /// Used only by design-time tooling such as migrations; it builds the context without the app's
    /// dependency-injection setup.
    /// </summary>
    public WelvarenDbContext CreateDbContext(string[] args)
    {
        // Configure DbContext options
        var optionsBuilder = new DbContextOptionsBuilder<WelvarenDbContext>();
        
        // Navigate to MineVo\PelleZa folder in LocalAppData
        var welvarenDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MineVo", "PelleZa");
        // Created up front because SQLite will not create missing parent folders for the database
        // file.
        Directory.CreateDirectory(welvarenDataFolder);
        
        var welvarenDbPath = Path.Combine(welvarenDataFolder, "welvaren.db");
        // Targets the same per-user file as the running app, so migrations act on real local data.
        optionsBuilder.UseSqlite($"Data Source={welvarenDbPath}");
        
        // Create and return the DbContext
        return new WelvarenDbContext(optionsBuilder.Options);
    }
}
