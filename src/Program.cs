/*
 * Starts the web host that serves the static front end from wwwroot and the API controllers. It
 * opens the site in the default browser and appends any failure during build or run to crash.log.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

internal class Program
{
    private static void Main(string[] args)
    {

        var wwwcatalog = "wwwroot";

        // The folder is created before the builder runs, so the web root already exists when the
        // host is built.
        if (!Directory.Exists("./" + wwwcatalog))
        {
            Directory.CreateDirectory("./" + wwwcatalog);
        }


        var builder = WebApplication.CreateBuilder(args);

        try
        {
            builder.Services.AddControllers();
            builder.Services.AddEndpointsApiExplorer();

            var app = builder.Build();

            // This must come before UseStaticFiles: it rewrites a folder request to index.html,
            // which the static file middleware then serves.
            app.UseDefaultFiles(new DefaultFilesOptions
            {
                DefaultFileNames = new List<string> { "index.html" } // index.html
            });

            wwwcatalog = Path.Combine(builder.Environment.ContentRootPath, wwwcatalog);
            if (!Directory.Exists(wwwcatalog))
            {
                Directory.CreateDirectory(wwwcatalog);
            }

            app.UseStaticFiles();

            app.MapControllers();

            var url = "http://" + app.Configuration["Host"] + ":" + app.Configuration["Port"];
            OpenUrl(url);

            app.Run(url);
        }
        catch (Exception e)
        {
            // лог  падения в файл crash.log
            System.IO.File.AppendAllText(
                Path.Combine(builder.Environment.ContentRootPath, "crash.log"),
                DateTime.Now.ToString() + " " + e.Message + "\n"
            );
        }
    }


    /// <summary>
    /// Opens the URL with the platform's own launcher; on any other system it does nothing.
    /// </summary>
    internal static void OpenUrl(string url)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            Process.Start("xdg-open", url);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            Process.Start("open", url);
        }
    }

}
