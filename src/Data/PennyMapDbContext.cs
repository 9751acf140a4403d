/*
 * Entity Framework Core context built from injected options, with one set for pins and one for
 * their price reports.
 */
using Microsoft.EntityFrameworkCore;
using PennyMap.Server.Models;

namespace PennyMap.Server.Data;

public class PennyMapDbContext : DbContext
{
    public PennyMapDbContext(DbContextOptions<PennyMapDbContext> options) : base(options) { }

    public DbSet<Pin> Pins => Set<Pin>();
    public DbSet<PriceReport> PriceReports => Set<PriceReport>();
}
