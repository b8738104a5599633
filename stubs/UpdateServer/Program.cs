// Stand-in for the update server: serves update.json and the downloads it names from its web root (wwwroot, or --webroot DIR), with HEAD, GET and byte ranges.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

app.UseStaticFiles(new StaticFileOptions { ServeUnknownFileTypes = true });

app.Run();
