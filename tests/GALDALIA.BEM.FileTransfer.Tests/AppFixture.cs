using System.Collections.Concurrent;
using System.Net.Http.Json;
using GALDALIA.BEM.FileTransfer;
using GALDALIA.BEM.FileTransfer.Models;
using GALDALIA.BEM.FileTransfer.Policies;
using GALDALIA.BEM.FileTransfer.Services;
using GALDALIA.CdeServer.Stub;
using GALDALIA.OpenCDE.Core.Models.FileTransfer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALDALIA.BEM.FileTransfer.Tests;

/// <summary>
/// The program as Program and Startup join it, pointed at the stand-in server, which runs on a free
/// loopback port. AppData.db lies in the test's working folder, so every test that uses it is in
/// the "app" collection and none runs against another. The program's retries wait no time here.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    public WebApplication Server { get; private set; } = null!;
    public string ServerUrl { get; private set; } = "";
    public WebApplicationFactory<Startup> Factory { get; private set; } = null!;
    public CdeStore Store => Server.Services.GetRequiredService<CdeStore>();
    public IEmbeddedDb Db => Factory.Services.GetRequiredService<IEmbeddedDb>();
    /// <summary>
    /// A fresh folder under the temp path for each fixture instance. Reset deletes and recreates
    /// it, and DisposeAsync removes it.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "bemft-" + Guid.NewGuid().ToString("N"));
    public string ProjectRoot => Path.Combine(Root, "P-001 Työmaa Keskusta");

    /// <summary>When set, the server answers 503 to every request for which it gives true.</summary>
    public Func<HttpRequest, Task<bool>>? Refuse { get; set; }

    public async Task InitializeAsync()
    {
        // Port 0 makes the system pick a free port. After StartAsync, Server.Urls holds the bound
        // address that ServerUrl keeps.
        Server = StubServer.Build(new[] { "--urls=http://127.0.0.1:0" });
        // This middleware is added after the stub's bearer-token check, so an /api request without
        // a valid token gets 401 before Refuse is asked. Endpoints still run last, so a refused
        // request never reaches them.
        Server.Use(async (context, next) =>
        {
            if (Refuse != null && await Refuse(context.Request)) context.Response.StatusCode = 503;
            else await next();
        });
        await Server.StartAsync();
        ServerUrl = Server.Urls.First();
        // ConfigureTestServices runs after the program's own registrations, so this
        // IRetryDelayCalculator is the one resolved. The in-memory settings are added last and
        // override the same keys from the program's settings files.
        Factory = new WebApplicationFactory<Startup>().WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.AddSingleton<IRetryDelayCalculator>(new NoRetryDelay())).ConfigureAppConfiguration((_, c) =>
            c.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["AppSettings:CdeApi"] = ServerUrl,
                ["AppSettings:Identityserver"] = ServerUrl,
                ["AppSettings:CallbackUrl"] = "http://localhost/actions/login/callback",
                ["AppSettings:LoginUrl"] = ServerUrl + "/connect/authorize?client_id=%3Ctest-client-id%3E&redirect_uri=" +
                    "http%3A%2F%2Flocalhost%2Factions%2Flogin%2Fcallback&response_type=code&scope=openid&state=s1"
            })));
    }

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        await Server.DisposeAsync();
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }

    /// <summary>
    /// Each call makes a new client. Redirects are not followed, so a test sees a 302 and its
    /// Location itself.
    /// </summary>
    public HttpClient Client() => Factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>Empties the program's database, the local folders and the server's data.</summary>
    public void Reset()
    {
        Refuse = null;
        Db.EmptyDatabase();
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Directory.CreateDirectory(Root);
        // The stub's endpoints lock this same store object. Only Projects is reloaded, so codes,
        // tokens and uploads from earlier tests stay in the store, and earlier tokens stay valid.
        lock (Store)
        {
            Store.Projects.Clear();
            Store.Projects.AddRange(CdeStore.Load(Path.Combine(AppContext.BaseDirectory, "seed.json")).Projects);
        }
    }

    /// <summary>Signs in as the window does: loginurl, the identity server's redirect, callback.</summary>
    public async Task<HttpResponseMessage> SignInAsync()
    {
        var login = await Client().GetFromJsonAsync<LoginUrl>("/actions/login/loginurl");
        // With no auto-redirect, the identity server's 302 Location, which holds the code and
        // state, is captured. Only its path and query are then sent to the program, because the
        // test client has its own base address.
        using var identity = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var redirect = await identity.GetAsync(login!.Url);
        return await Client().GetAsync(redirect.Headers.Location!.PathAndQuery);
    }

    /// <summary>Signs in and builds project 1001's folders from the server's structure, as CdeController does behind its dialog.</summary>
    public async Task CreateProjectAsync(string projectId = "1001")
    {
        await SignInAsync();
        var api = Factory.Services.GetRequiredService<IApiClient>();
        // The request goes through the program's own IApiClient, so it carries whatever
        // authorization that client adds after the sign-in above. The stub answers 401 to any /api
        // call without a valid bearer token.
        var response = await (await api.GetClient()).SendAsync(await api.GetRequestMessage("/api/extensions/projectfolderstructure/" + projectId));
        var project = (await response.Content.ReadFromJsonAsync<ProjectFolderModel>())!;
        using var scope = Factory.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<ILocalFolderStructureCreator>().CreateFolderStructure(
            Root, project.Id, project.Identifier + " " + project.Name, project.FileMaxSize, project.Folders);
    }

    public string Write(string relativePath, string content)
    {
        var path = Path.Combine(ProjectRoot, relativePath);
        // Missing parent folders are created, so the relative path may contain subfolders. An
        // existing file is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public async Task<HubRecorder> ConnectHubAsync()
    {
        var server = Factory.Server;
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(server.BaseAddress, "actions/hubs/notifications"), o =>
            {
                o.HttpMessageHandlerFactory = _ => server.CreateHandler();
                // Long polling keeps every exchange a plain HTTP request, which the test server's
                // handler can carry.
                o.Transports = HttpTransportType.LongPolling;
            }).Build();
        // The recorder registers its handlers before StartAsync, so nothing sent right after
        // connecting is lost.
        var recorder = new HubRecorder(connection);
        await connection.StartAsync();
        return recorder;
    }

    public record LoginUrl(string Url);

    private sealed class NoRetryDelay : IRetryDelayCalculator
    {
        /// <summary>
        /// Every attempt, whatever its number, waits zero time.
        /// </summary>
        public TimeSpan Calculate(int attemptNumber) => TimeSpan.Zero;
    }
}

/// <summary>Keeps everything the hub sends to one connected client.</summary>
public sealed class HubRecorder : IAsyncDisposable
{
    private readonly HubConnection _connection;
    public ConcurrentQueue<NotifyMessage> Messages { get; } = new();
    public ConcurrentQueue<DocumentTransferUIItem> Docs { get; } = new();
    public ConcurrentQueue<int> Actions { get; } = new();

    public HubRecorder(HubConnection connection)
    {
        _connection = connection;
        // Upload and download messages go into the same queues. Only the ActionType of a UiAction
        // is kept.
        connection.On<NotifyMessage>("ReceiveMessage", Messages.Enqueue);
        connection.On<NotifyMessage>("ReceiveDownloadMessage", Messages.Enqueue);
        connection.On<DocumentTransferUIItem>("ReceiveDoc", Docs.Enqueue);
        connection.On<DocumentTransferUIItem>("ReceiveDownloadDoc", Docs.Enqueue);
        connection.On<UiAction>("UiAction", a => Actions.Enqueue(a.ActionType));
    }

    public async Task WaitForActionAsync(int actionType)
    {
        // Polls up to 300 times at 100 ms, about 30 seconds. If the action never comes, the assert
        // fails and shows the actions that were seen.
        for (var i = 0; i < 300 && !Actions.Contains(actionType); i++) await Task.Delay(100);
        Assert.Contains(actionType, Actions);
    }

    /// <summary>The last row sent for each file name.</summary>
    public Dictionary<string, DocumentTransferUIItem> LastRows() =>
        Docs.GroupBy(d => d.Name).ToDictionary(g => g.Key, g => g.Last());

    public void Clear()
    {
        Messages.Clear();
        Docs.Clear();
        Actions.Clear();
    }

    public ValueTask DisposeAsync() => _connection.DisposeAsync();
}

/// <summary>
/// Test classes marked with Collection("app") share one AppFixture, created before the first of
/// them runs and disposed after the last.
/// </summary>
[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}
