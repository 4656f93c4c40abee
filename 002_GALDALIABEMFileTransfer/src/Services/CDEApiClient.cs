/*
 * Uploads local documents to a CDE server in chunks, and also checks file existence, downloads
 * files, lists folder documents and creates folders over HTTP. UploadDocumentAsync drives the
 * upload. StartUpload posts one init model per local document and gets back per-document part
 * instructions. SendChunksAsync and UploadChunk then PUT each byte range, and Finalize posts to
 * the completion URL to get a DocumentVersion, whose link and id are written back to the LocalDoc
 * in the embedded database. Progress goes to the UI through the message hubs. Server requests run
 * inside one shared Polly retry policy, and AddCdePath prefixes the configured base path onto
 * extension endpoints.
 */
using GALDALIA.BEM.FileTransfer.Models;
using GALDALIA.OpenCDE.Core.Models.FileTransfer;
using GALDALIA.OpenCDEApi.Core.Models;
using GALDALIA.OpenCDEApi.Core.Models.FileTransfer;
using System.Net;
using System.Net.Http.Json;
using GALDALIA.BEM.FileTransfer.Helper;
using LiteDB;
using Polly;
using Polly.Retry;
using GALDALIA.BEM.FileTransfer.Policies;
using GALDALIA.BEM.FileTransfer.Enums;

namespace GALDALIA.BEM.FileTransfer.Services
{
  public class CDEApiClient : ICDEApiClient
  {
    private readonly ILogger<CDEApiClient> _logger;
    private readonly IApiClient _apiClient;
    private readonly IEmbeddedDb _embeddedDb;
    private readonly MessageHubs _hubs;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// With WaitAndRetryAsync this is the number of retries, so a failing call is attempted up to
    /// four times in total before its exception reaches the caller.
    /// </summary>
    private const int MAX_RETRIES = 3;
    private readonly AsyncRetryPolicy _retryPolicy;
    private readonly IRetryDelayCalculator _delayCalculator;

    public CDEApiClient(ILogger<CDEApiClient> logger,
      IApiClient apiClient,
      IEmbeddedDb embeddedDb,
      MessageHubs hubs,
      IConfiguration configuration,
      IRetryDelayCalculator delayCalculator)
    {
      _logger = logger;
      _apiClient = apiClient;
      _embeddedDb = embeddedDb;
      _hubs = hubs;
      _configuration = configuration;
      _delayCalculator = delayCalculator;

      // Handle<Exception> retries on any exception thrown inside an ExecuteAsync lambda. That
      // includes EnsureSuccessStatusCode failures and the exceptions thrown below for null
      // response bodies. The wait before each retry comes from the delay calculator for that
      // attempt number.
      _retryPolicy = Policy
      .Handle<Exception>()
      .WaitAndRetryAsync(MAX_RETRIES, _delayCalculator.Calculate, onRetry: (exception, sleepDuration, attemptNumber, context) =>
      {
        _logger.LogInformation(exception.Message);
        _logger.LogInformation("Error in api call. Retrying in {sleepDuration}. {attemptNumber} / {MAX_RETRIES}",
          sleepDuration, attemptNumber, MAX_RETRIES);
      });
    }

    /// <summary>
    /// Returns (local ID, server URL) pairs only for documents that were finalized and have a
    /// BemUrl. A document whose chunks or finalize fail gets an Error UI update and is skipped. Any
    /// exception outside that per-document try is logged, and the pairs collected so far are
    /// returned. If StartUpload returns null, nothing is uploaded and the list is empty.
    /// </summary>
    public async Task<List<Tuple<Guid, string>>> UploadDocumentAsync(List<LocalDoc> localDocs)
    {
      var result = new List<Tuple<Guid, string>>();

      try
      {
        _logger.LogInformation("Start upload!");
        // StartUpload returns null when a folder cannot be resolved or the server body is JSON
        // null; either way the if block is skipped.
        if (await StartUpload(localDocs) is DocumentsToUpload uploadables)
        {
          _logger.LogInformation("Dokumentteja: {count}", uploadables.Documents.Count);

          foreach (var doc in uploadables.Documents)
          {
            // SessionFileId parses back to a Guid because StartUpload set it from
            // doc.ID.ToString(). Single throws if the server returns an id matching no local
            // document, or more than one. That exception escapes to the outer catch and stops the
            // remaining documents.
            var localDoc = localDocs.Single(e => e.ID ==
              Guid.Parse(doc.SessionFileId));

            var info = new FileInfo(localDoc.FullPath);

            _logger.LogInformation("Instruction for file: {sessionFileId}", doc.SessionFileId);

            await _hubs.SendMessage(new NotifyMessage()
            {
              Text = $"Aloitetaan tiedoston {info.Name} lähetys"
            });

            // Each UI update for this document (Transferring here, then Error or Finished) carries
            // the same localDoc.ID.
            await _hubs.SendDocInformation(new DocumentTransferUIItem()
            {
              ID = localDoc.ID,
              Name = localDoc.Filename,
              Path = localDoc.UiPath,
              FileSize = info.Length,
              State = (int)DocTransferState.Transferring,
              MessageText = localDoc.UiMessage,
              NewVersion = false
            });

            // Assigned only inside the try; the continue in the catch ensures it is set whenever
            // the code below runs.
            DocumentVersion docVersion;
            try
            {
              await SendChunksAsync(localDoc, doc);

              docVersion = await Finalize(doc.UploadCompletion.Url);
            }
            catch (Exception e)
            {
              _logger.LogError(e, e.Message);
              await _hubs.SendDocInformation(new DocumentTransferUIItem()
              {
                ID = localDoc.ID,
                Name = info.Name,
                FileSize = info.Length,
                State = (int)DocTransferState.Error,
                Path = localDoc.UiPath,
                MessageText = "Tiedoston lähetys epäonnistui.",
                NewVersion = false
              });
              continue;
            }

            await _hubs.SendDocInformation(new DocumentTransferUIItem()
            {
              ID = localDoc.ID,
              Name = info.Name,
              FileSize = info.Length,
              State = (int)DocTransferState.Finished,
              Path = localDoc.UiPath,
              MessageText = localDoc.UiMessage,
              BemUrl = localDoc.BemUrl,
              NewVersion = false
            });

            // This first Save stores the document before the server results are applied. The Save
            // below persists Sent, BemUrl and ServerId after they are set.
            _embeddedDb.Save(localDoc);

            localDoc.Sent = true;

            if (docVersion.Links.DocumentDetails != null)
            {
              localDoc.BemUrl = docVersion.Links.DocumentDetails.Url;
            }
            if (docVersion.DocumentId != null)
            {
              // long.Parse throws on a non-numeric DocumentId. That throw is outside the
              // per-document try, so the outer catch ends the whole loop.
              localDoc.ServerId = long.Parse(docVersion.DocumentId);
            }
            _embeddedDb.Save(localDoc);

            _hubs.SendMessage(new NotifyMessage()
            {
              Text = $"Tiedosto {localDoc.Filename} lähetetty serverille, url: {localDoc.BemUrl}"
            });

            // BemUrl may come from this response or from an earlier stored value; without one the
            // document is left out of the result.
            if (localDoc.BemUrl != null)
            {
              result.Add(new Tuple<Guid, string>(localDoc.ID, localDoc.BemUrl));
            }
          }
        }
      }
      catch (Exception e)
      {
        _logger.LogError(e, e.Message);
      }

      return result;
    }

    /// <summary>
    /// Parts are sent one after another in the server's order. The first failing part throws, and
    /// the caller's per-document catch turns that into an Error state, so later parts of that file
    /// are not sent.
    /// </summary>
    private async Task SendChunksAsync(LocalDoc localDoc, DocumentToUpload doc)
    {
      foreach (var chunck in doc.UploadFileParts)
      {
        var result = await UploadChunk(localDoc.FullPath, chunck);
        _logger.LogInformation("Chunk success");
        if (!result)
        {
          throw new Exception("chunk upload failed");
        }
      }
    }

    /// <summary>
    /// One document without a directory, or whose directory has no LocalFolder record, makes this
    /// return null before any request is sent, which blocks the whole batch. DocumentId is null for
    /// documents without a ServerId.
    /// </summary>
    private async Task<DocumentsToUpload?> StartUpload(List<LocalDoc> docs)
    {
      var models = new List<UploadStartModel>();

      foreach (var doc in docs)
      {
        var info = new FileInfo(doc.FullPath);

        var model = new UploadStartModel
        {
          FileName = info.Name,
          SizeInBytes = info.Length,
          SessionFileId = doc.ID.ToString(),
          DocumentId = doc.ServerId?.ToString()
        };

        if (info.DirectoryName != null)
        {
          var folderId = ResolveFolder(info.DirectoryName);
          if (folderId == null)
          {
            _logger.LogInformation("Cannot resolve folderId for {fileName}", info.Name);
            return null;
          }
          model.FolderId = folderId;
        }
        else
        {
          return null;
        }

        models.Add(model);
      }

      var client = await _apiClient.PostClient(true);

      _logger.LogInformation("Post fileuploadinit");
      string path = "/api/extensions/fileuploadinit";
      path = AddCdePath(path);
      // The post, status check and JSON read all run inside the retry lambda, so a failed status
      // or read error repeats the whole post. The result is null if the body is JSON null.
      var response = await _retryPolicy.ExecuteAsync(async () =>
      {
        var responseMessage = await client.PostAsJsonAsync(path, models);
        responseMessage.EnsureSuccessStatusCode();
        _logger.LogInformation("success posting init");
        var returnObject = await responseMessage.Content.ReadFromJsonAsync<DocumentsToUpload>();

        return returnObject;
      });

      return response;
    }

    private async Task<bool> UploadChunk(string localFilePath, UploadFilePartInstruction part)
    {
      var client = await _apiClient.PostClient(false);
      if (client == null)
      {
        _logger.LogInformation("something wrong with client");
        throw new InvalidOperationException("client is null");
      }

      // The byte range comes straight from the server's part instruction and is read from the
      // local file at that path.
      var chunk = FileHelper.GetChunck(localFilePath, part.ContentRangeStart, part.ContentRangeEnd);
      var bytearray = new ByteArrayContent(chunk);

      // Headers supplied by the server for this part are attached to the content before sending.
      foreach (var header in part.AdditionalHeaders.Values)
      {
        bytearray.Headers.Add(header.Name, header.ValueString);
      }

      _logger.LogInformation("Sending chunk");

      // The same ByteArrayContent is passed to PutAsync on every retry attempt. The lambda returns
      // true or throws, so a failure surfaces as an exception after the retries.
      var success = await _retryPolicy.ExecuteAsync(async () =>
      {
        var response = await client.PutAsync(part.Url, bytearray);

        response.EnsureSuccessStatusCode();
        _logger.LogInformation("Chunk sent");

        return true;
      });

      return success;
    }

    /// <summary>
    /// Posts with no body to the completion URL. A null deserialized result throws inside the
    /// lambda, so it is retried and finally propagates to UploadDocumentAsync's per-document catch.
    /// </summary>
    private async Task<DocumentVersion> Finalize(string url)
    {
      _logger.LogInformation("Calling finalize: {url}", url);
      var client = await _apiClient.PostClient(false);
      if (client == null)
      {
        _logger.LogInformation("something wrong with client");
        throw new InvalidOperationException("client is null");
      }

      var response = await _retryPolicy.ExecuteAsync(async () =>
      {
        var responseMessage = await client.PostAsync(url, null);
        responseMessage.EnsureSuccessStatusCode();

        var returnObject = await responseMessage.Content.ReadFromJsonAsync<DocumentVersion>();
        if (returnObject != null)
        {
          return returnObject;
        }
        else
        {
          throw new Exception("Doc finaliztion failed");
        }
      });

      return response;
    }

    /// <summary>
    /// Matches the file's directory name exactly against LocalFolder.Path and takes the first
    /// match. Without a match it returns null, which StartUpload treats as unresolvable.
    /// </summary>
    private string? ResolveFolder(string path)
    {
      var folder = _embeddedDb.Read<LocalFolder>().
          Where(x => x.Path == path).
          FirstOrDefault();

      if (folder == null)
      {
        return null;
      }
      else
      {
        return folder.ServerId;
      }
    }
    /// <summary>
    /// No catch here: once the retries are used up, an HTTP failure or a null body reaches the
    /// caller as an exception.
    /// </summary>
    public async Task<List<SimpleDocModel>?> CheckFileExistence(List<DocExistModel> models)
    {
      string path = "/api/extensions/checkfileexistense";
      path = AddCdePath(path);

      var client = await _apiClient.PostClient(true);
      var response = await _retryPolicy.ExecuteAsync(async () =>
      {
        var responseMessage = await client.PostAsJsonAsync(path, models);
        responseMessage.EnsureSuccessStatusCode();

        var returnObject = await responseMessage.Content.ReadFromJsonAsync<List<SimpleDocModel>>();
        if (returnObject != null)
        {
          return returnObject;
        }
        else
        {
          throw new Exception("Check file existense failed");
        }
      });

      return response;
    }

    /// <summary>
    /// The request message is built inside the lambda on each attempt because HttpClient will not
    /// send the same HttpRequestMessage twice. A 302 Found is followed manually by HandleRedirect,
    /// and any other status goes through EnsureSuccessStatusCode. The client is disposed in finally
    /// after all attempts.
    /// </summary>
    public async Task DownloadDocument(string url, string targetPath, string filename)
    {
      var client = await _apiClient.GetClient();


      try
      {
        await _retryPolicy.ExecuteAsync(async () =>
        {
          var message = await _apiClient.GetRequestMessage(url, true);
          using var response = await client.SendAsync(message,
            HttpCompletionOption.ResponseHeadersRead);

          if (response.StatusCode == HttpStatusCode.Found)
          {
            _logger.LogInformation("response is redirect");
            await HandleRedirect(_logger, targetPath, filename, client, response);
          }
          else
          {
            response.EnsureSuccessStatusCode();

            var newFilePath = Path.Combine(targetPath, filename);
            _logger.LogInformation(newFilePath);

            // File.Create overwrites an existing file, so a retry after a partly written download
            // starts the file again from empty.
            using (FileStream fs = File.Create(newFilePath))
            {
              if (await response.Content.ReadAsStreamAsync() is Stream streamtoreadfrom)
              {
                await streamtoreadfrom.CopyToAsync(fs);
              }
              else
              {
                throw new Exception("respose stream is null");
              }
            }
          }

        });
      }
      finally
      {
        client?.Dispose();
      }
    }

    /// <summary>
    /// If the response has no Location header, this returns without writing a file or raising an
    /// error. Otherwise it GETs the new URI with the same client and streams the body to
    /// targetPath/filename, replacing any existing file.
    /// </summary>
    private static async Task HandleRedirect(ILogger logger, string targetPath, string filename, HttpClient client, HttpResponseMessage response)
    {
      if (response != null && response.Headers != null && response.Headers.Location != null && client != null)
      {
        var redirectedUri = response.Headers.Location;
        logger.LogInformation("{redirectedUri}", redirectedUri.ToString());
        using (var res = await client.GetAsync(redirectedUri,
        HttpCompletionOption.ResponseHeadersRead))
        {
          res.EnsureSuccessStatusCode();
          string newFilePath = Path.Combine(targetPath, filename);

          logger.LogInformation("{newFilePath}", newFilePath);
          using (var streamToReadFrom = await res.Content.ReadAsStreamAsync())
          {
            using (var streamToWriteTo = File.Open(newFilePath, FileMode.Create))
            {
              await streamToReadFrom.CopyToAsync(streamToWriteTo);
            }
          }
        }
      }
    }

    public async Task<List<GALDALIA.OpenCDE.Core.Models.FileTransfer.FolderDocumentsModel>?>
        FindFolderDocumentInformation(string projectId, List<string> folderIds)
    {
      // The joined ids are used only for logging; the request body is the list itself.
      string folders = string.Join(", ", folderIds);
      _logger.LogInformation("Haetaan tietoja kansioista: {folders}", folders);

      // projectId goes into the URL path as given, before the CDE prefix is added.
      string path = $"/api/extensions/folderdocumentsinfo/{projectId}/";
      path = AddCdePath(path);

      var client = await _apiClient.PostClient(true);
      try
      {
        var response = await _retryPolicy.ExecuteAsync(async () =>
        {
          var responseMessage = await client.PostAsJsonAsync(path, folderIds);
          responseMessage.EnsureSuccessStatusCode();


          var returnObject = await
            responseMessage.Content.ReadFromJsonAsync<List<GALDALIA.OpenCDE.Core.Models.FileTransfer.FolderDocumentsModel>>();
          return returnObject;
        });

        return response;
      }
      finally
      {
        client?.Dispose();
      }
    }

    /// <summary>
    /// Returns the boolean the server sends in the response body; a body that does not deserialize
    /// as a bool throws and is retried.
    /// </summary>
    public async Task<bool> CanCreateFolder(string projectId, string folderId, string name)
    {
      string path = "/api/extensions/cancreatefolder/";
      path = AddCdePath(path);

      var client = await _apiClient.PostClient(true);

      try
      {
        var model = new FolderCreateModel() { ProjectId = projectId, ParentFolderId = folderId, NewFolderName = name };
        var response = await _retryPolicy.ExecuteAsync(async () =>
        {
          var responseMessage = await client.PostAsJsonAsync(path, model);
          responseMessage.EnsureSuccessStatusCode();

          var returnValue = await responseMessage.Content.ReadFromJsonAsync<Boolean>();
        
          return returnValue;
        });

        return response;
      }
      finally
      {
        client?.Dispose();
      }
    }

    /// <summary>
    /// The trycreatefolder endpoint returns a FolderModel. A null body throws inside the lambda, so
    /// after the retries the caller gets an exception instead of null.
    /// </summary>
    public async Task<FolderModel?> CreateOrGetFolder(string projectId, string folderId, string name)
    {
      string path = "/api/extensions/trycreatefolder/";
      path = AddCdePath(path);

      var client = await _apiClient.PostClient(true);
      try
      {
        var model = new FolderCreateModel() { ProjectId = projectId, ParentFolderId = folderId, NewFolderName = name };
        var response = await _retryPolicy.ExecuteAsync(async () =>
        {
          var responseMessage = await client.PostAsJsonAsync(path, model);
          responseMessage.EnsureSuccessStatusCode();

          var returnObject = await responseMessage.Content.ReadFromJsonAsync<FolderModel>();
          if (returnObject != null)
          {
            return returnObject;
          }
          else
          {
            throw new Exception("Tapahtui virhe");
          }
        });

        return response;
      }
      finally
      {
        client?.Dispose();
      }
    }

    /// <summary>
    /// For example, with CdePath "/cde", "/api/extensions/fileuploadinit" becomes
    /// "/cde/api/extensions/fileuploadinit". A missing or empty setting leaves the path unchanged.
    /// </summary>
    private string AddCdePath(string path)
    {
      var configPath = _configuration["AppSettings:CdePath"];
      if (configPath != null && configPath.Length > 0)
      {
        path = configPath + path;
      }

      return path;
    }
  }
}
