/*
 * Runs the program end to end through a Node host script, started as a child process with its
 * ports, working folder and settings passed in environment variables. Host collects every stdout
 * and stderr line into a shared queue. It lets a test wait for a printed line, type into stdin,
 * send SIGTERM and wait for exit. Disposal stops a host that is still running and deletes its
 * working folder. The first test drives sign-in and folder creation against an in-process
 * StubServer, answering the host's folder dialogs by typing a path or an empty line. The second
 * test checks the update flow against a feed file.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using GALDALIA.CdeServer.Stub;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace GALDALIA.BEM.FileTransfer.Tests;

/// <summary>
/// The program started as a user starts it, by the Electron host stand-in (stubs/electron-host),
/// in Electron mode on free ports, with its database in a folder of the test's own.
/// </summary>
public class ElectronHostTests
{
    /// <summary>
    /// Folder five levels above the test output folder; the host script and the program's content
    /// root are resolved beneath it.
    /// </summary>
    private static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    /// <summary>
    /// One host process per instance. Output lines are kept for the whole run, so WaitForAsync and
    /// Printed also match lines printed before they were called.
    /// </summary>
    private sealed class Host : IAsyncDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Filled from the process's output and error event threads while the test thread reads it,
        /// hence a concurrent queue; lines are never removed.
        /// </summary>
        private readonly ConcurrentQueue<string> _lines = new();
        /// <summary>
        /// A new temp folder for each host, passed as the working folder; the program's logs folder
        /// is created inside it, and it is deleted on disposal.
        /// </summary>
        public string WorkDir { get; } = Directory.CreateTempSubdirectory("bemft-host").FullName;

        public Host(Dictionary<string, string> environment)
        {
            var start = new ProcessStartInfo("node", Path.Combine(Repo, "stubs", "electron-host", "host.js"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Each FreePort call returns a port that was free when checked. The caller's entries
            // are applied after these defaults, so a test can replace them, as the first test does
            // with the web port so it knows that port in advance.
            start.Environment["ELECTRON_HOST_SOCKETPORT"] = FreePort().ToString();
            start.Environment["ELECTRON_HOST_WEBPORT"] = FreePort().ToString();
            start.Environment["ELECTRON_HOST_WORKINGDIR"] = WorkDir;
            start.Environment["DOTNET_CONTENTROOT"] = Path.Combine(Repo, "002_GALDALIABEMFileTransfer", "src");
            foreach (var (key, value) in environment) start.Environment[key] = value;
            _process = Process.Start(start)!;
            // Handlers are attached before the Begin...ReadLine calls start reading, so early
            // lines are kept; null Data marks the end of a stream and is skipped.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Enqueue(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) _lines.Enqueue(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>
        /// Polls every 100 ms for up to 600 tries, about 60 s, and returns the first collected line
        /// that contains text. Because lines are kept, text printed earlier matches at once. On
        /// timeout the message lists every line so far.
        /// </summary>
        public async Task<string> WaitForAsync(string text)
        {
            for (var i = 0; i < 600; i++)
            {
                var line = _lines.FirstOrDefault(l => l.Contains(text));
                if (line != null) return line;
                await Task.Delay(100);
            }
            throw new TimeoutException($"'{text}' not printed:\n" + string.Join("\n", _lines));
        }

        public bool Printed(string text) => _lines.Any(l => l.Contains(text));

        /// <summary>
        /// Writes one line to the host's stdin; the tests use it to answer an open dialog.
        /// </summary>
        public void Type(string line) => _process.StandardInput.WriteLine(line);

        /// <summary>
        /// Sends SIGTERM through the kill command and waits only for that command to finish, not
        /// for the host to exit.
        /// </summary>
        public void Terminate() => Process.Start("kill", $"-TERM {_process.Id}")!.WaitForExit();

        /// <summary>
        /// True if the host exits within the given number of seconds.
        /// </summary>
        public bool Exited(int seconds) => _process.WaitForExit(seconds * 1000);

        /// <summary>
        /// Gives a running host up to 10 s to exit. ContinueWith turns the cancellation on timeout
        /// into a completed task, so the working folder is deleted either way.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (!_process.HasExited)
            {
                Terminate();
                await _process.WaitForExitAsync(new CancellationTokenSource(10000).Token).ContinueWith(_ => { });
            }
            Directory.Delete(WorkDir, true);
        }
    }

    /// <summary>
    /// Binding port 0 lets the OS choose a free loopback port; the listener is stopped at once so
    /// the host can bind that port.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task Start_OpensTheWindowOnTheRoot_DialogsDriveCreateStructure_AndClosingClearsTheCache()
    {
        // Port 0 lets the stub server pick its own port; the address actually bound is read back
        // from Urls.
        var server = StubServer.Build(new[] { "--urls=http://127.0.0.1:0" });
        await server.StartAsync();
        var serverUrl = server.Urls.First();
        // Chosen here so the callback URL and the HttpClient can be built before the host starts.
        var webPort = FreePort();
        var callback = $"http://localhost:{webPort}/actions/login/callback";
        // The API, identity and login settings all point at the stub server. The double underscore
        // in AppSettings__ maps to the AppSettings section in .NET configuration.
        await using var host = new Host(new()
        {
            ["ELECTRON_HOST_WEBPORT"] = webPort.ToString(),
            ["AppSettings__CdeApi"] = serverUrl,
            ["AppSettings__Identityserver"] = serverUrl,
            ["AppSettings__CallbackUrl"] = callback,
            ["AppSettings__LoginUrl"] = $"{serverUrl}/connect/authorize?client_id=%3Ctest-client-id%3E&response_type=code&scope=openid&state=s&redirect_uri={Uri.EscapeDataString(callback)}"
        });
        var web = new HttpClient { BaseAddress = new Uri($"http://localhost:{webPort}") };

        // The host prints a line when it opens window 1; that line must end with the window title
        // and the chosen web port.
        Assert.EndsWith($"\"Meltelor tiedostonsiirto\" opened on http://localhost:{webPort}", await host.WaitForAsync("window 1"));
        Assert.Contains("<title>Meltelor tiedostonsiirto</title>", await web.GetStringAsync("/"));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(host.WorkDir, "logs")));

        // The login URL is read from the program and followed against the stub server before any
        // project action.
        var login = await web.GetFromJsonAsync<AppFixture.LoginUrl>("/actions/login/loginurl");
        Assert.Equal(HttpStatusCode.OK, (await web.GetAsync(login!.Url)).StatusCode);

        // Not awaited yet: the request only completes after the program's folder dialog is
        // answered through stdin.
        var cancelled = web.GetAsync("/actions/cde/createstructure/1001");
        await host.WaitForAsync("open dialog \"Valitse juurikansio\"");
        // An empty answer to the dialog makes the request end in 404.
        host.Type("");
        Assert.Equal(HttpStatusCode.NotFound, (await cancelled).StatusCode);

        var created = web.GetAsync("/actions/cde/createstructure/1001");
        // The dialog line is not waited for here; the typed path waits in the stdin pipe until the
        // host reads it.
        host.Type(host.WorkDir);
        Assert.Equal(HttpStatusCode.OK, (await created).StatusCode);
        await host.WaitForAsync("message box \"Ilmoitus\": Kansiorakenne luotu projektille Työmaa Keskusta");
        // The structure is created under the chosen root in a folder named after the project's
        // identifier and name.
        Assert.True(Directory.Exists(Path.Combine(host.WorkDir, "P-001 Työmaa Keskusta", "Urakka", "Kokoukset", "2026")));

        // Project 1002 gets a 404 and an error box instead of a folder structure.
        var noModule = web.GetAsync("/actions/cde/createstructure/1002");
        host.Type(host.WorkDir);
        Assert.Equal(HttpStatusCode.NotFound, (await noModule).StatusCode);
        await host.WaitForAsync("error box \"Virhe\": Projektilla ei ole dokumentinhallintaa.");

        // On SIGTERM the host must clear the window's session cache and then exit within 20 s.
        host.Terminate();
        await host.WaitForAsync("window 1: session clearCache done");
        Assert.True(host.Exited(20));
        await server.DisposeAsync();
    }

    [Fact]
    public async Task AutoUpdate_ANewerVersionIsAnnouncedAndInstalled_TheCurrentOneIsNot()
    {
        // Temp file used as the update feed, holding only a version JSON.
        var feed = Path.GetTempFileName();
        File.WriteAllText(feed, "{ \"version\": \"9.1.0\", \"releaseDate\": \"2026-12-01T00:00:00.000Z\" }");
        // The feed path and IsProduction=true are passed. With 9.1.0 in the feed, the host must
        // show an update message box, call quitAndInstall and exit.
        await using (var host = new Host(new() { ["ELECTRON_HOST_UPDATEFEED"] = feed, ["AppSettings__IsProduction"] = "true" }))
        {
            Assert.Contains("BEM Tiedostonsiirto 9.1.0 on saatavilla", await host.WaitForAsync("message box \"Päivitys\""));
            await host.WaitForAsync("quitAndInstall");
            Assert.True(host.Exited(20));
        }

        // With 1.0.0 in the feed the host must report that version as current. The 1.5 s delay
        // gives a late update box time to appear before the test checks that none was printed.
        File.WriteAllText(feed, "{ \"version\": \"1.0.0\" }");
        await using (var host = new Host(new() { ["ELECTRON_HOST_UPDATEFEED"] = feed, ["AppSettings__IsProduction"] = "true" }))
        {
            await host.WaitForAsync("no update: 1.0.0 is current");
            await Task.Delay(1500);
            Assert.False(host.Printed("Päivitys"));
        }
        File.Delete(feed);
    }
}
