/*
 * Starts a web app that migrates each tenant database at startup, then lists products joined to
 * their categories and creates categories and products, each request using the database
 * RequestDatabaseMiddleware chose for its host.
 */
using EvdeBex;
using EvdeBex.Postgresql;
using Example;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

// One database for localhost and one for each host that has a wwwroot/files/<host>.txt.
Manage.MakeMigration("denemeDrabenia1");
// Directory.GetFiles throws if wwwroot/files does not exist, so that folder must be there before
// the app starts.
foreach (var file in Directory.GetFiles(Path.Combine(app.Environment.WebRootPath, "files"), "*.txt"))
    Manage.MakeMigration(Path.GetFileNameWithoutExtension(file));

app.UseEvdeBex();

app.MapGet("/products", () => Model<Product>.Join<Category>(p => p.Category.CategoryId, c => c.CategoryId)
    .OrderBy<Product>(p => p.ProductId)
    .ToModelList<Product>(RequestDatabaseMiddleware.DatabaseName));

app.MapPost("/categories", (string title) => new Category { Title = title }.Save(RequestDatabaseMiddleware.DatabaseName));

app.MapPost("/products", (string name, decimal price, int categoryId) =>
    new Product { Name = name, Price = price, Category = new Category { CategoryId = categoryId } }.Save(RequestDatabaseMiddleware.DatabaseName));

app.Run();
