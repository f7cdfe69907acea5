/*
 * Wraps an Entity Framework Core DbContext so import code can reach the import-error-file and
 * system-parameter tables, add or inspect entities, save, and roll back unsaved work. Each member
 * forwards straight to the supplied context, so all shared state lives in that context's change
 * tracker. Reset discards pending edits there, and SaveChanges commits them.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Evrerel.Core.Models;

namespace Evrerel.Core.FileService
{
    public class FileImportStore<TContext> : IFileImportStore where TContext : DbContext
    {
        public FileImportStore(TContext context)
        {
            Context = context;
        }

        public DbSet<ImportErrorFile> ImportErrorFiles => Context.Set<ImportErrorFile>();
        public DbSet<SystemParameter> SystemParameters => Context.Set<SystemParameter>();

        public TContext Context { get; private set; }

        public DatabaseFacade Database => Context.Database;

        public EntityEntry<TEntity> Add<TEntity>(TEntity entity) where TEntity : class
        {
            return Context.Add(entity);
        }

        public EntityEntry<TEntity> Entry<TEntity>(TEntity entity) where TEntity : class
        {
            return Context.Entry(entity);
        }

        public void Reset()
        {
            // ToArray takes a snapshot of the entries first, because detaching entries inside the
            // loop would change the collection being iterated.
            foreach (var item in Context.ChangeTracker.Entries().Where(e => e.State != EntityState.Unchanged).ToArray())
            {
                switch (item.State)
                {
                    case EntityState.Added:
                        // Detaching a newly added entity stops SaveChanges from inserting it.
                        item.State = EntityState.Detached;
                        break;
                    case EntityState.Modified:
                        // Marking it Unchanged makes SaveChanges skip the update.
                        item.State = EntityState.Unchanged;
                        break;
                    case EntityState.Deleted:
                        // Reload queries the database for the row's values, which cancels the
                        // pending delete.
                        item.Reload();
                        break;
                    default:
                        break;
                }
            }
        }
        public int SaveChanges()
        {
            return Context.SaveChanges();
        }

        public DbSet<TEntity> Set<TEntity>() where TEntity : class
        {
            return Context.Set<TEntity>();
        }
    }
}
