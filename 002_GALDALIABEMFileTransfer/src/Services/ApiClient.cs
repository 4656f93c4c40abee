/*
 * Builds authenticated HttpClient instances and GET request messages for the document service API.
 * Every entry point first calls FindToken, which reads the stored secret through the
 * authentication service and refreshes it when it expires within a minute. Callers therefore get a
 * current bearer token, or none when nobody is signed in. GetClient and PostClient also apply an
 * optional configured pause before building the client.
 */
using GALDALIA.BEM.FileTransfer.Models;
using GALDALIA.OpenCDE.Core.Models;
using System.Net;
using System.Net.Http.Headers;

namespace GALDALIA.BEM.FileTransfer.Services;

public class ApiClient : IApiClient
{
    readonly IHttpClientFactory _httpClientFactory;
    readonly ILogger<ApiClient> _logger;
    readonly IConfiguration _configuration;
    readonly IAuthenticationService _authenticationService;

    public ApiClient(IHttpClientFactory httpClientFactory, ILogger<ApiClient> logger, IConfiguration configuration, IAuthenticationService authenticationService)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _configuration = configuration;
        _authenticationService = authenticationService;

        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
    }

    /// <summary>
    /// Gets client and authorization token
    /// </summary>
    public async Task<HttpClient> GetClient()
    {
        // The pause runs before the token lookup and blocks the calling thread.
        Sleep();

        string? token = await FindToken();
        HttpClient httpClient = _httpClientFactory.CreateClient("BEMFileTransferClient");
        httpClient.Timeout = TimeSpan.FromMinutes(3);

        string baseAddres = _configuration["AppSettings:CdeApi"];

        // Without a token the bearer header is left off, so requests from this client go out
        // unauthenticated. The three-minute timeout and CdeApi base address apply in either case.
        if (token != null)
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("BEMFileTransferClient");

        httpClient.BaseAddress = new Uri(baseAddres);

        return httpClient;
    }

    /// <summary>
    /// Gets HttpRequestMessage and inserts auth header if exists
    /// </summary>
    public async Task<HttpRequestMessage> GetRequestMessage(string path, bool pathIsFull = false)
    {
        //HttpRequestMessage - Maxfilesize limit doesn't apply
        string? token = await FindToken();

        // Relative paths get the configured CdePath prefix. For example, the prefix "storageapi/"
        // and the path "api/p1/documents" give "storageapi/api/p1/documents". An empty prefix, or
        // pathIsFull, leaves the path unchanged.
        if (!pathIsFull)
        {
            string cdePath = _configuration["AppSettings:CdePath"];
            if (cdePath.Length > 0) path = cdePath + path;  //storageapi/api/projectId/documents/download/2345
        }

        HttpRequestMessage httpRequestMessage = new(HttpMethod.Get, path);

        if (token != null)
        {
            httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        return httpRequestMessage;
    }

    /// <summary>
    /// Is user logged in or not
    /// </summary>
    public async Task<bool> HasToken()
    {
        string? token = await FindToken();
        // A true result may involve a token refresh on the way, because FindToken renews tokens
        // that are close to expiry.
        return token != null;
    }

    public async Task<HttpClient> PostClient(bool useBaseAddress)
    {
        Sleep();

        //HttpClient without baseaddress
        string? token = await FindToken();
        if (token == null) _logger.LogInformation("Token not found, not logged in");

        // Unlike GetClient, this uses the unnamed default client with no user-agent, and it sets
        // the base address only when useBaseAddress is true.
        HttpClient httpClient = _httpClientFactory.CreateClient();
        httpClient.Timeout = TimeSpan.FromMinutes(3);
        if (useBaseAddress)
            httpClient.BaseAddress = new Uri(_configuration["AppSettings:CdeApi"]);
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return httpClient;
    }

    private void Sleep()
    {
        //increase time to see spinners
        var sleepTime = _configuration.GetSection("AppSettings").GetValue<int>("SleepTime");
        // A SleepTime of zero, or a missing setting (read as 0), skips the pause.
        if (sleepTime > 0)
        {
            Thread.Sleep(sleepTime);
        }
    }

    private async Task<string?> FindToken()
    {
        ///If token is expired or is going to expire within 1 minute then a new token is fetched
        ///This is workaroud for bug that will cause a random exception in http calls e.g. upload
        ClientSecret? clientSecret = _authenticationService.FindSecret();
        // A stored secret that lacks either token counts as signed out, so null is returned
        // without contacting the identity server.
        if (clientSecret == null || clientSecret.AccessToken == null || clientSecret.RefreshToken == null)
        {
            _logger.LogInformation("Secrets not found, not logged in perhaps");
            return null;
        }
        else if (clientSecret.Expires < DateTime.Now.AddMinutes(1) || clientSecret.Expires < DateTime.Now)
        {
            string? token = await _authenticationService.RefreshToken(clientSecret.RefreshToken);
            return token;
        }
        return clientSecret.AccessToken;
    }
}
