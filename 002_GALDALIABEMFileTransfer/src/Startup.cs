/*
 * Configures the desktop app's embedded web server. It sets up Serilog and registers the services
 * that call the document service, store tokens and queue background work. It maps controllers, the
 * SignalR hub and a fallback to index.html, and when running inside Electron it opens the main
 * window. In production, the window setup also subscribes to auto-update events and checks for
 * updates: an available update is announced in a dialog, and a downloaded one is installed by
 * quitting the app.
 */
using Serilog;
using Serilog.Events;
using Serilog.Expressions;
using Serilog.Templates;
using Serilog.Sinks.File;
using Microsoft.Extensions.Hosting;
using GALDALIA.BEM.FileTransfer.Filters;
using GALDALIA.BEM.FileTransfer.Services;
using ElectronNET.API.Entities;
using ElectronNET.API;
using GALDALIA.BEM.FileTransfer.Policies;

namespace GALDALIA.BEM.FileTransfer;

public class Startup
{
    public Startup(IConfiguration configuration)
    {
        Configuration = configuration;

        // The global Serilog logger is replaced in the constructor so it exists before
        // ConfigureServices hands it to the logging pipeline. The file sink writes every level,
        // rolls daily, limits each file to 1 GiB (1_073_741_824 bytes) and keeps 31 files.
        Log.Logger = new LoggerConfiguration()
        .WriteTo.Console(new ExpressionTemplate("[{@t:dd:MM:yyyy-HH:mm:ss} {@l:u3} {SourceContext}] {@m}\n{@x}"))
        .WriteTo.File(new ExpressionTemplate("[{@t:dd:MM:yyyy-HH:mm:ss} {@l:u3} {SourceContext}] {@m}\n{@x}"), Path.Combine("logs", "log.txt"), restrictedToMinimumLevel: LogEventLevel.Verbose, fileSizeLimitBytes: 1_073_741_824, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31)
        .CreateLogger();
    }

    public IConfiguration Configuration { get; }

    public void ConfigureServices(IServiceCollection services)
    {
        // dispose: true lets the logging provider dispose the static Serilog logger when the
        // container is disposed, which flushes pending file output on shutdown.
        services.AddLogging(loggingBuilder => { loggingBuilder.AddSerilog(dispose: true); });

        services.AddScoped<ExceptionFilter>();
        services.AddControllersWithViews(config => config.Filters.Add(typeof(ExceptionFilter)));

        services.AddSignalR();
        services.AddHttpClient();

        services.AddSingleton<MessageHubs>();
        services.AddSingleton<IEmbeddedDb, EmbeddedDb>();
        services.AddSingleton<IAuthenticationService, AuthenticationService>();
        services.AddSingleton<IApiClient, ApiClient>();
        services.AddSingleton<ICDEApiClient, CDEApiClient>();
        services.AddHostedService<LongRunningService>();
        // As a singleton, the work queue is one shared instance, so everything that resolves it
        // enqueues into and dequeues from the same items.
        services.AddSingleton<BackgroundWorkerQueue>();

        services.AddTransient<IChangesTracker, ChangesTracker>();
        services.AddTransient<ILocalFolderStructureCreator, LocalFolderStructureCreator>();
        services.AddSingleton<IDocumentDownloader, DocumentDownloader>();
        services.AddSingleton<IRetryDelayCalculator, RetryDelayCalculator>();
    }

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
        if (env.IsDevelopment())
        {
            app.UseHsts();
            app.UseDeveloperExceptionPage();
        }

        app.UseStaticFiles();
        app.UseRouting();

        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
            // Any path not matched by a controller or the hub falls back to index.html, so the
            // front end can handle its own routes.
            endpoints.MapFallbackToFile("index.html");
            endpoints.MapHub<MessageHubs>("/actions/hubs/notifications");
        });

        if (HybridSupport.IsElectronActive)
        {
            bool isProduction = Configuration.GetSection("AppSettings").GetValue<bool>("IsProduction");
            CreateElectronWindow(isProduction);
        }
    }

    /// <summary>
    /// Because the method is async void, Configure does not wait for the window. It loads the local
    /// server root, clears the browser cache on close and, only in production, hooks the
    /// auto-updater before checking for updates.
    /// </summary>
    async void CreateElectronWindow(bool isProduction)
    {
        try
        {
            var options = new ElectronNET.API.Entities.BrowserWindowOptions
            {
                Width = 1000,
                Height = 800,
                Title = "Meltelor tiedostonsiirto",
                AutoHideMenuBar = true,
                Icon = Path.Combine(Directory.GetCurrentDirectory(), "Assets", "GALDALIA-merkki.ico")
            };

            BrowserWindow window = await ElectronNET.API.Electron.WindowManager.CreateWindowAsync(options, "http://localhost");

            window.OnClose += () => Window_OnClose(window);

            if (isProduction)
            {
                // The handlers are attached before CheckForUpdatesAsync so that events raised by
                // that check are not missed.
                Electron.AutoUpdater.OnUpdateAvailable += async e => await OnUpdateAvailable(e);
                Electron.AutoUpdater.OnUpdateDownloaded += e => OnUpdateDownloaded(e);

                await Electron.AutoUpdater.CheckForUpdatesAsync();
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    private static void Window_OnClose(BrowserWindow window)
    {
        window.WebContents.Session.ClearCacheAsync();
    }

    private async Task OnUpdateAvailable(UpdateInfo updateInfo)
    {
        string updateMessage = $"BEM Tiedostonsiirto {updateInfo.Version} on saatavilla, päivityksen ladattua sovellus päivittyy ja käynnistyy uudelleen.";
        await Electron.Dialog.ShowMessageBoxAsync(new MessageBoxOptions(updateMessage)
        {
            Title = "Päivitys",
            Type = MessageBoxType.info,
            NoLink = true,
            Buttons = new string[] { "Ok" }
        });
    }

    private void OnUpdateDownloaded(UpdateInfo updateInfo)
    {
        Electron.AutoUpdater.QuitAndInstall(isForceRunAfter: false, isSilent: false);
    }
}
