/*
 * EF Core context for the example app: it holds orders, import error files and system parameters,
 * serves as the IFileImportStore that AddVtFileService<ExampleDb> uses, and Reset drops every
 * tracked entity.
 */
using Evrerel.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Evrerel.Core.FileService.Example
{
    public class ExampleDb : DbContext, IFileImportStore
    {
        public ExampleDb(DbContextOptions<ExampleDb> options) : base(options)
        {
        }

        public DbSet<Order> Orders { get; set; }
        public DbSet<ImportErrorFile> ImportErrorFiles { get; set; }
        public DbSet<SystemParameter> SystemParameters { get; set; }

        public void Reset()
        {
            ChangeTracker.Clear();
        }
    }
}
