/*
 * SQLite context for the tests; it implements IFileImportStore like the example's context, with
 * unique indexes added so that saves can fail on purpose.
 */
using Evrerel.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Evrerel.Core.FileService.Tests
{
    public class TestDb : DbContext, IFileImportStore
    {
        public TestDb(DbContextOptions<TestDb> options) : base(options)
        {
        }

        public DbSet<TestOrder> Orders { get; set; }
        public DbSet<ImportErrorFile> ImportErrorFiles { get; set; }
        public DbSet<SystemParameter> SystemParameters { get; set; }

        public void Reset()
        {
            ChangeTracker.Clear();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // A duplicate Code fails on save, which the csv import test uses.
            modelBuilder.Entity<TestOrder>().HasIndex(o => o.Code).IsUnique();
            // The update test's row renamed to "sent" fails here.
            modelBuilder.Entity<TestOrder>().HasIndex(o => o.Name).IsUnique();
        }
    }
}
