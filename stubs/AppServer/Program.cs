// Stand-in for the maker's app list server, which only hosts files: the app list, its icons and the
// app files, served from wwwroot/ on http://localhost:5000. MODEMINSTALLER_APPS_URL points the installer here.

var app = WebApplication.CreateBuilder(args).Build();
app.UseStaticFiles(new StaticFileOptions { ServeUnknownFileTypes = true });
app.Run("http://localhost:5000");
