/*
 * Drives folder creation, change scanning, synchronization, downloads and opening a document card
 * through the app's HTTP actions, with the stub server's Store as the remote side.
 * CreateProjectAsync builds the local folder tree under ProjectRoot, Write puts files into it, and
 * ConnectHubAsync opens a notification hub connection that records the actions, messages and
 * document rows the app pushes. The tests wait on the hub for the matching stop action before
 * checking results, because that is where the work is reported. Refuse lets a test make the stub
 * fail chosen requests.
 */
using System.Net;
using System.Net.Http.Json;
using GALDALIA.BEM.FileTransfer.Enums;
using GALDALIA.BEM.FileTransfer.Helper;
using GALDALIA.BEM.FileTransfer.Models;
using GALDALIA.BEM.FileTransfer.Services;
using GALDALIA.OpenCDE.Core.Models.FileTransfer;
using GALDALIA.OpenCDEApi.Core.Models.FileTransfer;
using Microsoft.AspNetCore.Http;
using GALDALIA.CdeServer.Stub;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALDALIA.BEM.FileTransfer.Tests;

[Collection("app")]
public class TransferTests
{
    private readonly AppFixture _app;

    public TransferTests(AppFixture app)
    {
        _app = app;
        // xUnit creates a new instance for each test, so Reset runs before every test.
        _app.Reset();
    }

    [Fact]
    public async Task CreateStructure_BuildsTheFoldersAndStoresTheProject_ARerunHangsNewFoldersOnTheStoredOnes_ClearSettingsForgetsIt()
    {
        await _app.CreateProjectAsync();

        Assert.True(Directory.Exists(Path.Combine(_app.ProjectRoot, "Suunnitelmat", "Arkkitehti", "Pohjat")));
        Assert.True(Directory.Exists(Path.Combine(_app.ProjectRoot, "Urakka", "Kokoukset", "2026")));
        var client = _app.Client();
        var settings = await client.GetFromJsonAsync<SettingsModel>("/actions/uiactions/settings");
        Assert.Equal("P-001 Työmaa Keskusta", settings!.ProjectName);
        Assert.Equal(_app.ProjectRoot, settings.RootFolder);
        var folders = (await client.GetFromJsonAsync<List<LocalFolder>>("/actions/folders/projectfolders"))!;
        // Folders come back in tree order, each parent before its children. ParentId holds the
        // parent's local ID and is null for a top folder.
        Assert.Equal(new[] { "Suunnitelmat", "Arkkitehti", "Pohjat", "Rakenne", "Urakka", "Sopimukset", "Kokoukset", "2026" }, folders.Select(f => f.Name));
        Assert.Equal(folders[1].ID, folders[2].ParentId);
        Assert.Null(folders[0].ParentId);
        // Sopimukset, the sixth folder, has no read right.
        Assert.False(folders[5].CanRead);

        // Server folder 14 is added under folder 11 while holding the store's lock. On the second
        // run it must take the stored local ID of folder 11 as its parent.
        lock (_app.Store) _app.Store.Projects[0].Folders.Add(new StubFolder
        {
            FolderId = "14", Name = "Leikkaukset", ParentId = "11", DocManModuleId = "m1", CanRead = true, CanWrite = true, Order = 9
        });
        await _app.CreateProjectAsync();
        var stored = _app.Db.Read<LocalFolder>().ToList();
        Assert.Equal(stored.Single(f => f.ServerId == "11").ID, stored.Single(f => f.ServerId == "14").ParentId);

        // After clearsettings the project is forgotten, and both project actions answer 404 again.
        await client.GetAsync("/actions/uiactions/clearsettings");
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/actions/uiactions/settings")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/actions/folders/projectfolders")).StatusCode);
    }

    [Fact]
    public void CreateStructure_RefusesAProjectWithoutModule_AndANameLeavingItsParent()
    {
        // A scope is needed to resolve the creator and the services it depends on.
        using var scope = _app.Factory.Services.CreateScope();
        var creator = scope.ServiceProvider.GetRequiredService<ILocalFolderStructureCreator>();
        var plain = new FolderModel { FolderId = "30", Name = "Tarjoukset", CanRead = true };
        var module = new FolderModel { FolderId = "40", Name = "..", IsDocManModule = true, DocManModuleId = "m1" };

        // No folder in the list is a document management module, so creation throws with this
        // message.
        var noModule = Assert.Throws<Exception>(() => creator.CreateFolderStructure(_app.Root, "1002", "P-002", 100, new List<FolderModel> { plain }));
        Assert.Equal("Projektilla ei ole dokumentinhallintaa.", noModule.Message);
        // A module folder named ".." would lead out of the root, so its name is refused.
        var outside = Assert.Throws<Exception>(() => creator.CreateFolderStructure(_app.Root, "1002", "P-002", 100, new List<FolderModel> { module }));
        Assert.StartsWith("Kansion nimi ei kelpaa", outside.Message);
        // Neither failed call may leave a stored project.
        Assert.Empty(_app.Db.Read<LocalProject>().ToList());
    }

    /// <summary>Local files in every state that a scan tells apart.</summary>
    private void WriteLocalChanges()
    {
        _app.Write("Suunnitelmat/Arkkitehti/uusi.txt", "Uusi tiedosto\n");
        _app.Write("Suunnitelmat/Arkkitehti/selostus.txt", "Rakennustapaselostus, muutettu\n");
        _app.Write("Suunnitelmat/Arkkitehti/Pohjat/pohja.txt", "Pohjapiirustus, versio 1\n");
        // 25000 bytes, above the project's maximum file size, so the scan reports
        // MaxFileSizeExceed.
        _app.Write("Suunnitelmat/Arkkitehti/iso.txt", new string('x', 25000));
        _app.Write("Suunnitelmat/Rakenne/oma.txt", "Ei kirjoitusoikeutta\n");
        _app.Write("Urakka/Kokoukset/vanha.txt", "Poistettu muistio\n");
        // 300 lines in a folder that exists only locally. It still scans as Pending, and sync
        // creates the folder on the server.
        _app.Write("Suunnitelmat/Arkkitehti/Julkisivut/julkisivu.txt", string.Concat(Enumerable.Range(0, 300).Select(i => $"rivi {i}\n")));
        // The file is in a new folder under Rakenne. It scans as FolderNotExistInServer, and sync
        // does not send it.
        _app.Write("Suunnitelmat/Rakenne/Uusi/luonnos.txt", "Kansiota ei voi luoda\n");
    }

    [Fact]
    public async Task Scan_SendsAStateForEveryLocalFileToConnectedClients()
    {
        await _app.CreateProjectAsync();
        WriteLocalChanges();
        _app.Write("Urakka/Kokoukset/2026/poytakirja.txt", "Pöytäkirja, oma muutos\n");
        // Marking server folder 23 deleted is what gives poytakirja.txt its FolderNotExistInServer
        // state below.
        lock (_app.Store) _app.Store.Projects[0].Folders.Single(f => f.FolderId == "23").Deleted = true;
        // Connected before the scan starts so that no message is missed.
        await using var hub = await _app.ConnectHubAsync();

        await _app.Client().GetAsync("/actions/uiactions/scanchanges");

        await hub.WaitForActionAsync((int)ActionType.ScanningStopped);
        Assert.Equal(new[] { (int)ActionType.ScanningStarted, (int)ActionType.ScanningStopped }, hub.Actions);
        // The counts follow from the setup: the 8 stored folders plus the local-only Julkisivut
        // and Uusi make 10, and the 8 files from WriteLocalChanges plus poytakirja.txt make 9.
        Assert.Contains(hub.Messages, m => m.Text == "Löytyi 10 kansiota.");
        Assert.Contains(hub.Messages, m => m.Text == "Käytiin läpi 9 tiedostoa.");
        var rows = hub.LastRows();
        Assert.Equal(9, rows.Count);
        Assert.Equal((int)DocTransferState.Pending, rows["uusi.txt"].State);
        Assert.False(rows["uusi.txt"].NewVersion);
        Assert.Equal((int)DocTransferState.Pending, rows["selostus.txt"].State);
        // selostus.txt matches an existing server document, so it goes up as a new version rather
        // than a new document.
        Assert.True(rows["selostus.txt"].NewVersion);
        Assert.Equal((int)DocTransferState.AllReadySent, rows["pohja.txt"].State);
        Assert.Equal((int)DocTransferState.MaxFileSizeExceed, rows["iso.txt"].State);
        Assert.Equal((int)DocTransferState.NoRights, rows["oma.txt"].State);
        Assert.Equal((int)DocTransferState.DeletedOnServer, rows["vanha.txt"].State);
        Assert.Equal((int)DocTransferState.FolderNotExistInServer, rows["poytakirja.txt"].State);
        Assert.Equal((int)DocTransferState.Pending, rows["julkisivu.txt"].State);
        Assert.Equal((int)DocTransferState.FolderNotExistInServer, rows["luonnos.txt"].State);
        // Path is relative to the project root and uses forward slashes.
        Assert.Equal("Suunnitelmat/Arkkitehti/Julkisivut", rows["julkisivu.txt"].Path);
    }

    [Fact]
    public async Task AScanThatFails_LeavesTheQueueServingTheNextOne()
    {
        await _app.CreateProjectAsync();
        _app.Write("Suunnitelmat/Arkkitehti/uusi.txt", "Uusi tiedosto\n");
        var refused = 0;
        // && short-circuits, so the counter only increases on checkfileexistense requests, and the
        // first four of those are refused. Two scans are queued; the last one must still end with
        // uusi.txt as Pending.
        _app.Refuse = r => Task.FromResult(r.Path.Value!.EndsWith("checkfileexistense") && ++refused <= 4);
        await using var hub = await _app.ConnectHubAsync();

        await _app.Client().GetAsync("/actions/uiactions/scanchanges");
        await _app.Client().GetAsync("/actions/uiactions/scanchanges");

        await hub.WaitForActionAsync((int)ActionType.ScanningStopped);
        Assert.Equal((int)DocTransferState.Pending, hub.LastRows()["uusi.txt"].State);
    }

    [Fact]
    public async Task Synchronize_UploadsSendableFilesInParts_AndMakesNewFoldersOnTheServer()
    {
        await _app.CreateProjectAsync();
        WriteLocalChanges();
        await using var hub = await _app.ConnectHubAsync();

        await _app.Client().GetAsync("/actions/uiactions/syncronize");

        await hub.WaitForActionAsync((int)ActionType.RunningStopped);
        Assert.Equal(new[] { (int)ActionType.RunningStarted, (int)ActionType.RunningStopped }, hub.Actions);
        var project = _app.Store.Projects[0];
        // Stub versions are keyed by the hash FileHelper.ComputeHash gives for the local file.
        string Key(string relativePath) => FileHelper.ComputeHash(Path.Combine(_app.ProjectRoot, relativePath));
        var added = project.Documents.Single(d => d.Name == "uusi.txt");
        Assert.Equal("11", added.FolderId);
        Assert.Equal(Key("Suunnitelmat/Arkkitehti/uusi.txt"), added.Versions.Single().Key);
        // Document 5002 already existed on the server; the upload adds its second version.
        var selostus = project.Documents.Single(d => d.Id == 5002);
        Assert.Equal(2, selostus.Versions.Count);
        Assert.Equal(Key("Suunnitelmat/Arkkitehti/selostus.txt"), selostus.Versions[1].Key);
        // The local-only folder is created on the server under folder 11, and its file is placed
        // in it.
        var newFolder = project.Folders.Single(f => f.Name == "Julkisivut");
        Assert.Equal("11", newFolder.ParentId);
        var facade = project.Documents.Single(d => d.Name == "julkisivu.txt");
        Assert.Equal(newFolder.FolderId, facade.FolderId);
        Assert.Equal(Key("Suunnitelmat/Arkkitehti/Julkisivut/julkisivu.txt"), facade.Versions.Single().Key);
        // Files whose scan state was not sendable are left out of the upload.
        Assert.DoesNotContain(project.Documents, d => d.Name is "iso.txt" or "oma.txt" or "luonnos.txt");
        Assert.Contains(_app.Db.Read<LocalFolder>().ToList(), f => f.ServerId == newFolder.FolderId);

        var localDoc = _app.Db.Read<LocalDoc>().ToList().Single(d => d.Filename == "uusi.txt");
        Assert.True(localDoc.Sent);
        Assert.Equal(added.Id, localDoc.ServerId);
        // BemUrl is the server URL followed by /documents/ and the new document's Id.
        Assert.Equal($"{_app.ServerUrl}/documents/{added.Id}", localDoc.BemUrl);
        // Rows for this document arrive as Transferring and then Finished.
        Assert.Equal(new[] { (int)DocTransferState.Transferring, (int)DocTransferState.Finished },
            hub.Docs.Where(d => d.ID == localDoc.ID).Select(d => d.State));

        // A new scan after the sync must find the three sent files already on the server.
        hub.Clear();
        await _app.Client().GetAsync("/actions/uiactions/scanchanges");
        await hub.WaitForActionAsync((int)ActionType.ScanningStopped);
        var rows = hub.LastRows();
        foreach (var name in new[] { "uusi.txt", "selostus.txt", "julkisivu.txt" })
        {
            Assert.Equal((int)DocTransferState.AllReadySent, rows[name].State);
        }
    }

    [Fact]
    public async Task Synchronize_AFailedUploadIsMarkedAsAnError_AndTheOthersAreSent()
    {
        await _app.CreateProjectAsync();
        _app.Write("Suunnitelmat/Arkkitehti/uusi.txt", "Uusi tiedosto\n");
        _app.Write("Suunnitelmat/Arkkitehti/toinen.txt", "Toinen uusi tiedosto\n");
        string? failing = null;
        _app.Refuse = r =>
        {
            // Takes the path segment after /uploads/, which exists only when Split returns exactly
            // two parts. The first such id becomes the failing one, so all requests of that one
            // upload are refused and the other upload passes.
            var upload = r.Path.Value!.Split("/uploads/") is [_, var rest] ? rest.Split('/')[0] : null;
            failing ??= upload;
            return Task.FromResult(upload != null && upload == failing);
        };
        await using var hub = await _app.ConnectHubAsync();

        await _app.Client().GetAsync("/actions/uiactions/syncronize");

        await hub.WaitForActionAsync((int)ActionType.RunningStopped);
        var rows = hub.LastRows();
        var failed = rows.Values.Single(r => r.State == (int)DocTransferState.Error);
        var sent = rows.Values.Single(r => r.State == (int)DocTransferState.Finished);
        // Among documents with an Id above 5006, only the Finished file appears.
        Assert.Equal(new[] { sent.Name }, _app.Store.Projects[0].Documents.Where(d => d.Id > 5006).Select(d => d.Name));
        // The failed file's local row is not marked as sent.
        Assert.False(_app.Db.Read<LocalDoc>().ToList().Single(d => d.ID == failed.ID).Sent);
    }

    [Fact]
    public async Task Synchronize_AnnouncesTheFullSizeOfAFileOfTwoGigabytes()
    {
        // 4L << 30 bytes, 4 GiB, so a 2 GiB file stays under the project limit.
        lock (_app.Store) _app.Store.Projects[0].FileMaxSize = 4L << 30;
        await _app.CreateProjectAsync();
        using (var file = File.OpenWrite(_app.Write("Suunnitelmat/Arkkitehti/malli.ifc", "")))
        {
            // 2L << 30 is 2,147,483,648 bytes, one more than int.MaxValue, so the announced size
            // only comes through whole when it is held as a long.
            file.SetLength(2L << 30);
        }
        var announced = new List<long>();
        // Records the sizes in the init request and then refuses it, so no file data is sent.
        _app.Refuse = async r =>
        {
            if (!r.Path.Value!.EndsWith("fileuploadinit")) return false;
            announced.AddRange((await r.ReadFromJsonAsync<List<UploadStartModel>>())!.Select(m => m.SizeInBytes));
            return true;
        };
        await using var hub = await _app.ConnectHubAsync();

        await _app.Client().GetAsync("/actions/uiactions/syncronize");

        await hub.WaitForActionAsync((int)ActionType.RunningStopped);
        Assert.Equal(2L << 30, announced.First());
    }

    [Fact]
    public async Task Download_WritesMissingAndNewerDocuments_AndLeavesLocalOnesAsTheyAre()
    {
        await _app.CreateProjectAsync();
        // Older content than the server's newer version, so download must replace it.
        var outdated = _app.Write("Suunnitelmat/Arkkitehti/Pohjat/pohja.txt", "Pohjapiirustus, versio 1\n");
        // Local changes of a different size; download leaves the file alone and reports
        // NotDownloading.
        var changed = _app.Write("Suunnitelmat/Arkkitehti/selostus.txt", "Oma muutos, eri kokoinen tiedosto\n");
        // The local file already equals the server's document, so it is left alone with a message.
        var sameSize = _app.Write("Suunnitelmat/Rakenne/laskelma.txt", "Kuormituslaskelma X\n");
        // A server document named "../pako.txt" in folder 22; its file must not appear in Urakka.
        lock (_app.Store) _app.Store.Projects[0].Documents.Add(new StubDocument
        {
            Id = 6000, FolderId = "22", Name = "../pako.txt", Versions = { new StubVersion { Content = new byte[] { 1 } } }
        });
        await using var hub = await _app.ConnectHubAsync();
        // Scanning first records the local files. The hub is cleared afterwards, so the later rows
        // come from the download only.
        await _app.Client().GetAsync("/actions/uiactions/scanchanges");
        await hub.WaitForActionAsync((int)ActionType.ScanningStopped);
        hub.Clear();
        // Every stored local folder ID is posted, as strings, for the download.
        var folderIds = _app.Db.Read<LocalFolder>().ToList().Select(f => f.ID.ToString()).ToList();

        await _app.Client().PostAsJsonAsync("/actions/uiactions/download/", folderIds);

        await hub.WaitForActionAsync((int)ActionType.DownloadStopped);
        Assert.Equal((int)ActionType.DownloadStarted, hub.Actions.First());
        Assert.Equal("Pohjapiirustus, versio 2, muutettu\n", File.ReadAllText(outdated));
        // Only the replaced file remains in its folder, with nothing left beside it.
        Assert.Equal(new[] { outdated }, Directory.GetFiles(Path.GetDirectoryName(outdated)!));
        Assert.Equal("Oma muutos, eri kokoinen tiedosto\n", File.ReadAllText(changed));
        Assert.Equal("Kuormituslaskelma X\n", File.ReadAllText(sameSize));
        Assert.Equal("Pöytäkirja 1/2026\n", File.ReadAllText(Path.Combine(_app.ProjectRoot, "Urakka", "Kokoukset", "2026", "poytakirja.txt")));
        // Not downloaded: Sopimukset has no read right.
        Assert.False(File.Exists(Path.Combine(_app.ProjectRoot, "Urakka", "Sopimukset", "sopimus.txt")));
        Assert.False(File.Exists(Path.Combine(_app.ProjectRoot, "Urakka", "pako.txt")));
        var rows = hub.LastRows();
        Assert.Equal((int)DocTransferState.DownloadFinished, rows["pohja.txt"].State);
        Assert.Equal((int)DocTransferState.NotDownloading, rows["selostus.txt"].State);
        Assert.StartsWith("Lokaali dokumentti ei ole", rows["selostus.txt"].MessageText);
        Assert.Equal("Sama dokumentti on jo kansiossa", rows["laskelma.txt"].MessageText);
        Assert.Equal((int)DocTransferState.DownloadFinished, rows["poytakirja.txt"].State);
    }

    [Fact]
    public async Task OpenDocumentCard_OpensTheDocumentsPageInTheSystemBrowser()
    {
        await _app.CreateProjectAsync();
        _app.Write("Suunnitelmat/Arkkitehti/Pohjat/pohja.txt", "Pohjapiirustus, versio 2, muutettu\n");
        await using var hub = await _app.ConnectHubAsync();
        await _app.Client().GetAsync("/actions/uiactions/scanchanges");
        await hub.WaitForActionAsync((int)ActionType.ScanningStopped);
        // After the scan exactly one LocalDoc exists, the one matching pohja.txt.
        var doc = _app.Db.Read<LocalDoc>().ToList().Single();
        var browser = Path.Combine(_app.Root, "bin");
        Directory.CreateDirectory(browser);
        var opened = Path.Combine(browser, "opened.txt");
        // A shell script named xdg-open that writes its first argument to opened.txt. Putting its
        // folder first on PATH makes a PATH lookup for xdg-open find it before any other.
        File.WriteAllText(Path.Combine(browser, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(browser, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", browser + ":" + path);
        try
        {
            Assert.Equal(HttpStatusCode.OK, (await _app.Client().GetAsync("/actions/uiactions/opendocumentcard/" + doc.ID)).StatusCode);
            // Polls up to 50 times at 100 ms, about 5 s, for the script's output.
            for (var i = 0; i < 50 && !File.Exists(opened); i++) await Task.Delay(100);
        }
        finally
        {
            // PATH belongs to the whole process, so it is restored even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }

        // The opened address is the page of document 5001 on the server.
        Assert.Equal($"{_app.ServerUrl}/documents/5001", File.ReadAllText(opened).Trim());
    }
}
