/*
 * Builds the container as an app would: a SQLite context, a fixed user, the test language service
 * and AddVtFileService<TestDb>. All of it runs on one in-memory connection. Tests use the exposed
 * context and IFileService, and disposing releases the provider and then the database.
 */
using System;
using System.IO;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Evrerel.Core.Language;

namespace Evrerel.Core.FileService.Tests
{
    /// <summary>
    /// The library set up as an app sets it up, on an in-memory SQLite database.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        /// <summary>
        /// An in-memory SQLite database lives only while its connection is open; sharing this one
        /// gives every context the same data.
        /// </summary>
        private readonly SqliteConnection _connection = new SqliteConnection("DataSource=:memory:");
        private readonly ServiceProvider _provider;

        public TestHost()
        {
            _connection.Open();
            var services = new ServiceCollection();
            services.AddDbContext<TestDb>(o => o.UseSqlite(_connection));
            var user = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, "u1") }));
            // The user's NameIdentifier is u1, which the import tests expect as CreateUser and
            // UpdateUser.
            services.AddSingleton<IHttpContextAccessor>(new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = user } });
            services.AddSingleton<IMultiLanguageService, TestLanguage>();
            services.AddVtFileService<TestDb>();
            _provider = services.BuildServiceProvider();
            Db = _provider.GetRequiredService<TestDb>();
            // Creates the schema, including TestDb's unique indexes.
            Db.Database.EnsureCreated();
            Files = _provider.GetRequiredService<IFileService>();
        }

        public TestDb Db { get; }
        public IFileService Files { get; }

        public static IFormFile Upload(string fileName, byte[] bytes)
        {
            // FormFile starts with no Headers and its ContentType setter writes into them, so
            // Headers must be set first.
            return new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", fileName) { Headers = new HeaderDictionary(), ContentType = "application/octet-stream" };
        }

        public void Dispose()
        {
            // Disposing the provider releases the context; closing the connection then drops the
            // database.
            _provider.Dispose();
            _connection.Dispose();
        }
    }
}
