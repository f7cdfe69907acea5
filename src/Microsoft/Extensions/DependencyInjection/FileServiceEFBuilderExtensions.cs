using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Evrerel.Core.FileService;


namespace Microsoft.Extensions.DependencyInjection
{
    public static class FileServiceEFBuilderExtensions
    {
        public static void AddVtFileService<TContext>(this IServiceCollection services) where TContext : DbContext, IFileImportStore
        {
            var c = typeof(TContext);
            // The store is registered as the closed FileImportStore<TContext>, so it gets the
            // caller's context type; TryAdd keeps any registration already made.
            services.TryAddScoped(typeof(IFileImportStore), typeof(FileImportStore<>).MakeGenericType(c));
            services.TryAddScoped<IFileService, FileService>();
        }
    }
}
