/*
 * STAND-IN for the identity server and the document server, which can't be had here. It is not the
 * real product: a small ASP.NET Core app on localhost (stubsettings.json) that does the OAuth2 code
 * flow and the token endpoint, and serves the document server's extension API on the data of
 * seed.json, with GALDALIA.OpenCDE's models as the wire format. Uploaded files are kept in memory
 * while it runs. The licence check (userinfo) always refuses with 402.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GALDALIA.OpenCDE.Core.Models.FileTransfer;
using GALDALIA.OpenCDEApi.Core.Models;
using GALDALIA.OpenCDEApi.Core.Models.FileTransfer;

namespace GALDALIA.CdeServer.Stub;

public class StubFolder : FolderModel
{
    public bool Deleted { get; set; }
}

public class StubVersion
{
    public byte[] Content { get; set; } = Array.Empty<byte>();
    public DateTime Created { get; set; } = DateTime.UtcNow;
    public string Key => Convert.ToHexString(SHA256.HashData(Content)).ToLowerInvariant();
}

public class StubDocument
{
    public long Id { get; set; }
    public string FolderId { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Title { get; set; }
    public bool Deleted { get; set; }
    public List<StubVersion> Versions { get; set; } = new();
}

public class StubProject
{
    public string Id { get; set; } = "";
    public string Identifier { get; set; } = "";
    public string Name { get; set; } = "";
    public long FileMaxSize { get; set; }
    public List<StubFolder> Folders { get; set; } = new();
    public List<StubDocument> Documents { get; set; } = new();
}

public class Upload
{
    public required StubProject Project { get; init; }
    public required string FolderId { get; init; }
    public required string FileName { get; init; }
    public string? DocumentId { get; init; }
    public required byte[] Buffer { get; init; }
    public required bool[] Received { get; init; }
}

/// <summary>The server's data: projects from the seed, tokens and uploads in progress.</summary>
public class CdeStore
{
    public List<StubProject> Projects { get; } = new();
    public Dictionary<string, string> Codes { get; } = new();
    public Dictionary<string, DateTime> AccessTokens { get; } = new();
    public HashSet<string> RefreshTokens { get; } = new();
    public Dictionary<string, Upload> Uploads { get; } = new();

    public static CdeStore Load(string seedPath)
    {
        var store = new CdeStore();
        using var seed = JsonDocument.Parse(File.ReadAllText(seedPath));
        foreach (var p in seed.RootElement.GetProperty("Projects").EnumerateArray())
        {
            var project = new StubProject
            {
                Id = p.GetProperty("Id").GetString()!,
                Identifier = p.GetProperty("Identifier").GetString()!,
                Name = p.GetProperty("Name").GetString()!,
                FileMaxSize = p.GetProperty("FileMaxSize").GetInt64(),
                Folders = p.GetProperty("Folders").Deserialize<List<StubFolder>>()!
            };
            foreach (var d in p.GetProperty("Documents").EnumerateArray())
            {
                project.Documents.Add(new StubDocument
                {
                    Id = d.GetProperty("Id").GetInt64(),
                    FolderId = d.GetProperty("FolderId").GetString()!,
                    Name = d.GetProperty("Name").GetString()!,
                    Title = d.TryGetProperty("Title", out var title) ? title.GetString() : null,
                    Deleted = d.TryGetProperty("Deleted", out var deleted) && deleted.GetBoolean(),
                    Versions = d.GetProperty("Versions").EnumerateArray()
                        .Select(v => new StubVersion { Content = Encoding.UTF8.GetBytes(v.GetString()!) }).ToList()
                });
            }
            store.Projects.Add(project);
        }
        return store;
    }

    public (StubProject, StubFolder)? FindFolder(string? folderId)
    {
        foreach (var project in Projects)
        {
            var folder = project.Folders.FirstOrDefault(f => f.FolderId == folderId);
            if (folder != null)
            {
                return (project, folder);
            }
        }
        return null;
    }

    public StubDocument? FindDocument(long id, out StubProject? owner)
    {
        owner = Projects.FirstOrDefault(p => p.Documents.Any(d => d.Id == id));
        return owner?.Documents.First(d => d.Id == id);
    }
}

public static class StubServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Configuration.Sources.Insert(0, new Microsoft.Extensions.Configuration.Json.JsonConfigurationSource
        {
            Path = "stubsettings.json",
            Optional = false
        });
        builder.Services.AddSingleton(_ => CdeStore.Load(Path.Combine(AppContext.BaseDirectory, "seed.json")));

        var app = builder.Build();
        var config = app.Configuration;
        var store = app.Services.GetRequiredService<CdeStore>();
        string cdePath = config["CdePath"] ?? "";
        string api = cdePath + "/api";
        int lifetime = config.GetValue<int>("TokenLifetimeSeconds");
        int partSize = config.GetValue<int>("PartSize");
        string BaseUrl(HttpRequest r) => $"{r.Scheme}://{r.Host}";
        string PageUrl(HttpRequest r, long docId) => $"{BaseUrl(r)}/documents/{docId}";

        // Every call of the document server's API needs a bearer token issued here and still valid.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments(api))
            {
                string auth = context.Request.Headers.Authorization.ToString();
                string token = auth.StartsWith("Bearer ") ? auth[7..] : "";
                bool valid;
                lock (store) valid = store.AccessTokens.TryGetValue(token, out var expires) && expires > DateTime.UtcNow;
                if (!valid)
                {
                    context.Response.StatusCode = 401;
                    return;
                }
            }
            await next();
        });

        // Identity part.
        app.MapGet("/connect/authorize", (string? client_id, string? redirect_uri, string? response_type, string? scope, string? state) =>
        {
            // Only the client id, response_type and a non-empty redirect_uri are checked, so any
            // redirect_uri is accepted and the browser is sent there. RFC 6749 has the server
            // compare the redirect_uri with one registered for the client.
            if (client_id == null || !config.GetSection("Clients").GetChildren().Any(c => c.Key == client_id)
                || response_type != "code" || string.IsNullOrEmpty(redirect_uri))
            {
                // Every failure here gives a 400 with a JSON body, including a wrong response_type
                // from a known client with a usable redirect_uri. RFC 6749 has the server send
                // such errors back to the redirect_uri as query parameters instead.
                return Results.BadRequest(new { error = "invalid_request" });
            }
            string code = NewSecret();
            // The code is kept with no expiry and no client id, so it stays usable until it is
            // exchanged, and any known client may exchange it. RFC 6749 requires codes to expire
            // shortly and to be redeemed only by the client they were issued to.
            lock (store) store.Codes[code] = redirect_uri;
            var query = $"code={Uri.EscapeDataString(code)}&scope={Uri.EscapeDataString(scope ?? "")}&state={Uri.EscapeDataString(state ?? "")}";
            return Results.Redirect(redirect_uri + (redirect_uri.Contains('?') ? "&" : "?") + query);
        });

        app.MapPost("/connect/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string? clientId = form["client_id"], clientSecret = form["client_secret"];
            string auth = request.Headers.Authorization.ToString();
            if (auth.StartsWith("Basic "))
            {
                var pair = Encoding.ASCII.GetString(Convert.FromBase64String(auth[6..])).Split(':', 2);
                clientId = WebUtility.UrlDecode(pair[0]);
                clientSecret = pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : null;
            }
            if (clientId == null || config[$"Clients:{clientId}"] is not string secret || secret != clientSecret)
            {
                return Results.BadRequest(new { error = "invalid_client" });
            }
            lock (store)
            {
                switch (form["grant_type"].ToString())
                {
                    case "authorization_code":
                        string code = form["code"].ToString();
                        if (!store.Codes.Remove(code, out var redirectUri) || redirectUri != form["redirect_uri"])
                        {
                            return Results.BadRequest(new { error = "invalid_grant" });
                        }
                        break;
                    case "refresh_token":
                        // Any known client may use any refresh token here, whereas RFC 6749 has
                        // the server check that the token was issued to the authenticated client.
                        // Each use removes the old refresh token, so it works once, and a new one
                        // is issued below.
                        if (!store.RefreshTokens.Remove(form["refresh_token"].ToString()))
                        {
                            return Results.BadRequest(new { error = "invalid_grant" });
                        }
                        break;
                    default:
                        return Results.BadRequest(new { error = "unsupported_grant_type" });
                }
                string accessToken = NewSecret(), refreshToken = NewSecret();
                store.AccessTokens[accessToken] = DateTime.UtcNow.AddSeconds(lifetime);
                store.RefreshTokens.Add(refreshToken);
                return Results.Json(new { access_token = accessToken, refresh_token = refreshToken, token_type = "Bearer", expires_in = lifetime });
            }
        });

        // Document server part.
        var ext = app.MapGroup(api + "/extensions");

        ext.MapGet("/userinfo", () => Results.StatusCode(402));

        ext.MapGet("/userprojects", () =>
            store.Projects.Select(p => new ProjectModel { Id = p.Id, Identifier = p.Identifier, Name = p.Name }).ToList());

        ext.MapGet("/projectfolderstructure/{projectId}", (string projectId) =>
        {
            var project = store.Projects.FirstOrDefault(p => p.Id == projectId);
            if (project == null)
            {
                return Results.NotFound();
            }
            return Results.Ok(new ProjectFolderModel
            {
                Id = project.Id,
                Identifier = project.Identifier,
                Name = project.Name,
                FileMaxSize = project.FileMaxSize,
                Folders = project.Folders.Where(f => !f.Deleted).Cast<FolderModel>().ToList()
            });
        });

        ext.MapPost("/checkfileexistense", (List<DocExistModel> models, HttpRequest request) =>
        {
            var result = new List<SimpleDocModel>();
            lock (store)
            {
                foreach (var model in models)
                {
                    if (store.FindFolder(model.FolderID) is not var (project, folder))
                    {
                        continue;
                    }
                    var doc = project.Documents.FirstOrDefault(d => d.FolderId == folder.FolderId && d.Name == model.FileName);
                    if (doc == null)
                    {
                        continue;
                    }
                    result.Add(new SimpleDocModel
                    {
                        DocId = doc.Id,
                        Name = doc.Name,
                        Title = doc.Title ?? doc.Name,
                        VersionAlreadyInServer = doc.Versions.Any(v => v.Key == model.Key),
                        Url = PageUrl(request, doc.Id),
                        Deleted = doc.Deleted,
                        FolderDeleted = folder.Deleted
                    });
                }
            }
            return result;
        });

        DocumentVersion Describe(HttpRequest request, StubDocument doc, int index)
        {
            var version = doc.Versions[index];
            return new DocumentVersion
            {
                Links = new DocumentVersionLinks
                {
                    DocumentVersionDownload = new LinkData { Url = $"{BaseUrl(request)}{api}/documents/{doc.Id}/versions/{index}/download" },
                    DocumentDetails = new LinkData { Url = PageUrl(request, doc.Id) }
                },
                Title = doc.Title ?? doc.Name,
                FileDescription = new FileDescription { Name = doc.Name, SizeInBytes = version.Content.Length },
                DocumentId = doc.Id.ToString(),
                VersionNumber = (index + 1).ToString(),
                VersionIndex = index,
                CreationDate = version.Created
            };
        }

        ext.MapPost("/folderdocumentsinfo/{projectId}/", (string projectId, List<string> folderIds, HttpRequest request) =>
        {
            var project = store.Projects.FirstOrDefault(p => p.Id == projectId);
            if (project == null)
            {
                return Results.NotFound();
            }
            lock (store)
            {
                return Results.Ok(project.Folders
                    .Where(f => folderIds.Contains(f.FolderId) && f.CanRead && !f.Deleted)
                    .Select(f => new FolderDocumentsModel
                    {
                        FolderId = f.FolderId,
                        Documents = project.Documents.Where(d => d.FolderId == f.FolderId && !d.Deleted)
                            .Select(d => new Document
                            {
                                LatestVersion = Describe(request, d, d.Versions.Count - 1),
                                AllVersionsKeys = d.Versions.Select(v => v.Key).ToList()
                            }).ToList()
                    }).ToList());
            }
        });

        ext.MapPost("/fileuploadinit", (List<UploadStartModel> files, HttpRequest request) =>
        {
            var result = new DocumentsToUpload();
            lock (store)
            {
                foreach (var file in files)
                {
                    if (store.FindFolder(file.FolderId) is not var (project, folder) || folder.Deleted || !folder.CanWrite)
                    {
                        return Results.BadRequest($"Ei kirjoitusoikeutta kansioon {file.FolderId}");
                    }
                    if (file.SizeInBytes > project.FileMaxSize)
                    {
                        return Results.BadRequest($"Tiedosto {file.FileName} ylittää maksimikoon");
                    }
                    if (file.DocumentId != null && !project.Documents.Any(d => d.Id.ToString() == file.DocumentId))
                    {
                        return Results.BadRequest($"Dokumenttia {file.DocumentId} ei ole");
                    }
                    string uploadId = Guid.NewGuid().ToString("N");
                    int parts = (int)((file.SizeInBytes + partSize - 1) / partSize);
                    store.Uploads[uploadId] = new Upload
                    {
                        Project = project,
                        FolderId = folder.FolderId,
                        FileName = file.FileName,
                        DocumentId = file.DocumentId,
                        Buffer = new byte[file.SizeInBytes],
                        Received = new bool[parts]
                    };
                    string uploadUrl = $"{BaseUrl(request)}{api}/uploads/{uploadId}";
                    var instruction = new DocumentToUpload
                    {
                        SessionFileId = file.SessionFileId,
                        UploadCompletion = new LinkData { Url = uploadUrl + "/complete" },
                        UploadCancellation = new LinkData { Url = uploadUrl + "/cancel" }
                    };
                    for (int i = 0; i < parts; i++)
                    {
                        instruction.UploadFileParts.Add(new UploadFilePartInstruction
                        {
                            Url = $"{uploadUrl}/parts/{i}",
                            HttpMethod = "PUT",
                            IncludeAuthorization = true,
                            AdditionalHeaders = new AdditionalHeaders
                            {
                                Values = new List<Value> { new Value { Name = "Content-Type", ValueString = "application/octet-stream" } }
                            },
                            ContentRangeStart = (long)i * partSize,
                            ContentRangeEnd = Math.Min((long)(i + 1) * partSize, file.SizeInBytes) - 1
                        });
                    }
                    result.Documents.Add(instruction);
                }
            }
            return Results.Ok(result);
        });

        app.MapPut(api + "/uploads/{uploadId}/parts/{index:int}", async (string uploadId, int index, HttpRequest request) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            lock (store)
            {
                if (!store.Uploads.TryGetValue(uploadId, out var upload) || index < 0 || index >= upload.Received.Length)
                {
                    return Results.NotFound();
                }
                long start = (long)index * partSize;
                long length = Math.Min(partSize, upload.Buffer.Length - start);
                if (body.Length != length)
                {
                    return Results.BadRequest($"Osan koko {body.Length}, odotettiin {length}");
                }
                body.ToArray().CopyTo(upload.Buffer, start);
                upload.Received[index] = true;
                return Results.Ok();
            }
        });

        app.MapPost(api + "/uploads/{uploadId}/complete", (string uploadId, HttpRequest request) =>
        {
            lock (store)
            {
                if (!store.Uploads.TryGetValue(uploadId, out var upload))
                {
                    return Results.NotFound();
                }
                if (upload.Received.Any(r => !r))
                {
                    return Results.BadRequest("Kaikkia osia ei ole vastaanotettu");
                }
                store.Uploads.Remove(uploadId);
                var project = upload.Project;
                var doc = project.Documents.FirstOrDefault(d => d.Id.ToString() == upload.DocumentId);
                if (doc == null)
                {
                    doc = new StubDocument
                    {
                        Id = store.Projects.SelectMany(p => p.Documents).Select(d => d.Id).DefaultIfEmpty(5000).Max() + 1,
                        FolderId = upload.FolderId,
                        Name = upload.FileName
                    };
                    project.Documents.Add(doc);
                }
                doc.Versions.Add(new StubVersion { Content = upload.Buffer });
                return Results.Ok(Describe(request, doc, doc.Versions.Count - 1));
            }
        });

        app.MapPost(api + "/uploads/{uploadId}/cancel", (string uploadId) =>
        {
            lock (store) return store.Uploads.Remove(uploadId) ? Results.NoContent() : Results.NotFound();
        });

        app.MapGet(api + "/documents/{docId:long}/versions/{index:int}/download", (long docId, int index) =>
        {
            lock (store)
            {
                var doc = store.FindDocument(docId, out _);
                if (doc == null || doc.Deleted || index < 0 || index >= doc.Versions.Count)
                {
                    return Results.NotFound();
                }
                return Results.Bytes(doc.Versions[index].Content, "application/octet-stream", doc.Name);
            }
        });

        app.MapGet("/documents/{docId:long}", (long docId) =>
        {
            lock (store)
            {
                var doc = store.FindDocument(docId, out var project);
                if (doc == null)
                {
                    return Results.NotFound();
                }
                var rows = string.Concat(doc.Versions.Select((v, i) =>
                    $"<li>Versio {i + 1}: {v.Content.Length} tavua, {v.Created:yyyy-MM-dd HH:mm}, SHA-256 {v.Key}</li>"));
                string html = $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(doc.Name)}</title></head>" +
                    $"<body><h1>{WebUtility.HtmlEncode(doc.Name)}</h1><p>Projekti {WebUtility.HtmlEncode(project!.Name)}, dokumentti {doc.Id}" +
                    $"{(doc.Deleted ? " (poistettu)" : "")}</p><ul>{rows}</ul></body></html>";
                return Results.Content(html, "text/html");
            }
        });

        bool IsValidName(FolderCreateModel model) =>
            Validator.TryValidateObject(model, new ValidationContext(model), new List<ValidationResult>(), true);

        ext.MapPost("/cancreatefolder/", (FolderCreateModel model) =>
        {
            lock (store)
            {
                return store.FindFolder(model.ParentFolderId) is var (project, parent)
                    && project.Id == model.ProjectId && !parent.Deleted && parent.CanWrite
                    && !string.IsNullOrWhiteSpace(model.NewFolderName) && IsValidName(model);
            }
        });

        ext.MapPost("/trycreatefolder/", (FolderCreateModel model) =>
        {
            if (string.IsNullOrWhiteSpace(model.NewFolderName) || !IsValidName(model))
            {
                return Results.BadRequest("Kansion nimi ei kelpaa");
            }
            lock (store)
            {
                if (store.FindFolder(model.ParentFolderId) is not var (project, parent) || project.Id != model.ProjectId || parent.Deleted)
                {
                    return Results.NotFound();
                }
                if (!parent.CanWrite)
                {
                    return Results.StatusCode(403);
                }
                // The top-level folders of a module have no parent id.
                string? parentId = parent.IsDocManModule ? null : parent.FolderId;
                var folder = project.Folders.FirstOrDefault(f => !f.Deleted && f.ParentId == parentId
                    && f.DocManModuleId == parent.DocManModuleId && !f.IsDocManModule && f.Name == model.NewFolderName);
                if (folder == null)
                {
                    folder = new StubFolder
                    {
                        FolderId = (store.Projects.SelectMany(p => p.Folders).Max(f => long.Parse(f.FolderId)) + 1).ToString(),
                        Name = model.NewFolderName,
                        ParentId = parentId,
                        DocManModuleId = parent.DocManModuleId,
                        CanRead = parent.CanRead,
                        CanWrite = parent.CanWrite,
                        Order = project.Folders.Max(f => f.Order) + 1
                    };
                    project.Folders.Add(folder);
                }
                return Results.Ok((FolderModel)folder);
            }
        });

        return app;
    }

    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
}
