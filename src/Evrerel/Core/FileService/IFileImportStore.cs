/*
 * Exposes the import tables, entity tracking, saving and rollback of one database context to file
 * import code. It hides the concrete context type from that code.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Evrerel.Core.Models;

namespace Evrerel.Core.FileService
{
    public interface IFileImportStore
    {
        DbSet<ImportErrorFile> ImportErrorFiles { get; }
        DbSet<SystemParameter> SystemParameters { get; }

        int SaveChanges();
        /// <summary>
        /// In FileImportStore, this undoes tracked changes that have not yet been saved, so a later
        /// SaveChanges will not write them.
        /// </summary>
        void Reset();
        EntityEntry<TEntity> Add<TEntity>(TEntity entity) where TEntity : class;
        DatabaseFacade Database { get; }
        DbSet<TEntity> Set<TEntity>() where TEntity : class;
        EntityEntry<TEntity> Entry<TEntity>(TEntity entity) where TEntity : class;
    }
}
