/*
 * Wires the library into a minimal web app that keeps orders in a SQLite file. An upload goes
 * through ParseAndSaveAsync and returns the saved-row count and the id of any error report; that
 * id then downloads the stored report. The export endpoint turns a grid request into a file over
 * all orders.
 */
using Evrerel.Core.FileService;
using Evrerel.Core.FileService.Example;
using Evrerel.Core.Language;
using Evrerel.Core.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

// The app that uses the library: orders imported from and exported to files.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddHttpContextAccessor();
builder.Services.AddDbContext<ExampleDb>(o => o.UseSqlite("Data Source=example.db"));
builder.Services.AddSingleton<IMultiLanguageService, EnglishLanguage>();
// Needs the context, the accessor and the language service registered above; the tests show the
// accessor's user is recorded as creator or updater.
builder.Services.AddVtFileService<ExampleDb>();
var app = builder.Build();

// The context is scoped, so it is resolved inside a scope just to create the database schema at
// startup.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<ExampleDb>().Database.EnsureCreated();
}

app.MapPost("/orders/import", (IFormFile file, IFileService files, string mode = "insert") =>
{
    // Found by header name; Code matches the stored order in update mode.
    var columns = new[]
    {
        new ConvertColumn<Order> { FieldName = "Code", ColumnName = "Code", Key = true },
        new ConvertColumn<Order> { FieldName = "Name", ColumnName = "Name" },
        new ConvertColumn<Order> { FieldName = "Qty", ColumnName = "Qty" },
        new ConvertColumn<Order> { FieldName = "Price", ColumnName = "Price" },
        new ConvertColumn<Order> { FieldName = "OrderDate", ColumnName = "OrderDate" },
    };
    // Mode comes from the query string and defaults to "insert"; errorFileId is null when every
    // row was saved.
    var (rows, errorFileId) = files.ParseAndSaveAsync(file, columns, mode);
    return Results.Ok(new { rows, errorFileId });
}).DisableAntiforgery();

app.MapGet("/import-errors/{id}", (string id, ExampleDb db) =>
{
    var error = db.ImportErrorFiles.Find(id);
    // The stored FileName has no extension, so the report's FileType is appended to it.
    return error == null ? Results.NotFound() : Results.File(error.File, error.Mime, error.FileName + "." + error.FileType);
});

app.MapPost("/orders/export", (GridExportFile grid, ExampleDb db, IFileService files) =>
{
    // "Code" orders the rows whenever the grid sends no Order of its own.
    var info = files.Export(db.Orders, grid, "Code");
    return Results.File(info.File, info.Mime, info.FileName);
});

app.Run();
