/*
 * Registers what file import needs: an encoding provider, a scoped IFileImportStore backed by
 * FileImportStore closed over the given context, and a scoped IFileService.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Evrerel.Core.FileService;
using System.Text;


namespace Microsoft.Extensions.DependencyInjection
{
    public static class FileServiceEFBuilderExtensions
    {
        public static void AddVtFileService<TContext>(this IServiceCollection services) where TContext : DbContext, IFileImportStore
        {
            // GB2312, which CSV import and export use, comes from the code-pages provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // TryAdd leaves any earlier registration of these interfaces in place.
            services.TryAddScoped(typeof(IFileImportStore), typeof(FileImportStore<>).MakeGenericType(typeof(TContext)));
            services.TryAddScoped<IFileService, FileService>();
        }
    }
}
