/*
 * Obtains, refreshes and stores the OAuth tokens of the signed-in user, keeping one ClientSecret
 * record in the embedded database. Callback exchanges an authorization code for tokens using Basic
 * client credentials, and RefreshToken trades a refresh token through the identity model client.
 * Both replace the stored record, so FindSecret, which ApiClient reads before every call, returns
 * the latest tokens. ClearLocalData wipes the database and the browser session of the first
 * window.
 */
using GALDALIA.BEM.FileTransfer.Models;
using Duende.IdentityModel.Client;
using LiteDB;
using System.Net.Http.Headers;
using System.Text;

namespace GALDALIA.BEM.FileTransfer.Services;

public class AuthenticationService : IAuthenticationService
{
    readonly ILogger<AuthenticationService> _logger;
    readonly IConfiguration _configuration;
    readonly IHttpClientFactory _httpClientFactory;
    private readonly IEmbeddedDb _embeddedDb;

    public AuthenticationService(ILogger<AuthenticationService> logger, IConfiguration configuration, IHttpClientFactory httpClientFactory, IEmbeddedDb embeddedDb)
    {
        _logger = logger;
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _embeddedDb = embeddedDb;
    }

    ///<summary> Login callback, push approach</summary>
    public async Task<bool> Callback(string code, string state)
    {
        // The IsProduction setting picks which client id and secret are used, and the same pair
        // serves both the code exchange and the refresh.
        FindSecrets(out string clientSecret, out string clientId);

        var url = _configuration["AppSettings:CallbackUrl"];
        var dict = new Dictionary<String, String>
        {
            { "grant_type", "authorization_code" },
            { "code", code },
            { "redirect_uri", url }
        };
        FormUrlEncodedContent content = new(dict);
        string credentials = clientId + ":" + clientSecret;
        // The credentials form an HTTP Basic header: base64 of "id:secret" encoded as ASCII.
        string base64Credentials = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(credentials));
        string tokenPath = _configuration["AppSettings:IdentityserverToken"];
        // The request holds the token endpoint path, which resolves against the Identityserver
        // base address set on the client below.
        HttpRequestMessage httpRequestMessage = new(HttpMethod.Post, tokenPath);

        httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Basic", base64Credentials);
        httpRequestMessage.Content = content;

        using HttpClient httpClient = _httpClientFactory.CreateClient();
        string iserver = _configuration["AppSettings:Identityserver"];
        httpClient.BaseAddress = new Uri(iserver);

        HttpResponseMessage response = await httpClient.SendAsync(httpRequestMessage);
        // A non-success status throws here, so a failed exchange surfaces as an
        // HttpRequestException instead of a false return.
        response.EnsureSuccessStatusCode();

        if (response.IsSuccessStatusCode)
        {
            ClientSecret? secret = await response.Content.ReadFromJsonAsync<ClientSecret>();
            if (secret != null)
            {
                secret.ID = Guid.NewGuid();//LiteDb want's every item in list to ba a unique ID, so we just initialize it
                // Clearing the collection before saving keeps a single stored secret, which
                // FindSecret relies on when it takes the first entry.
                _embeddedDb.DeleteCollectionContents<ClientSecret>();
                _embeddedDb.Save(secret);
            }
        }
        else
        {
            return false;
        }
        return true;
    }

    ///<summary>Clears all local data</summary>
    public async Task ClearLocalData()
    {
        _embeddedDb.EmptyDatabase();

        // Only the first Electron window's session is cleared; if no window exists, only the
        // database is emptied.
        var window = ElectronNET.API.Electron.WindowManager.BrowserWindows.FirstOrDefault();
        if (window != null)
        {
            await window.WebContents.Session.ClearCacheAsync();
            await window.WebContents.Session.ClearStorageDataAsync();
            await window.WebContents.Session.ClearAuthCacheAsync();
        }
    }

    public ClientSecret? FindSecret()
    {
        return _embeddedDb.Read<ClientSecret>().FirstOrDefault();
    }

    ///<summary>Refresh token </summary>
    public async Task<string> RefreshToken(string refreshToken)
    {
        FindSecrets(out string clientSecret, out string clientId);

        string host = _configuration["AppSettings:Identityserver"];
        string tokenPath = _configuration["AppSettings:IdentityserverToken"];
        // Unlike Callback, the full address is formed by joining host and token path as strings,
        // so the configured values must meet without a missing or doubled slash.
        var url = host + tokenPath;

        using var httpClient = _httpClientFactory.CreateClient();

        var result = await httpClient.RequestRefreshTokenAsync(new RefreshTokenRequest
        {
            Address = url,
            ClientId = clientId,
            ClientSecret = clientSecret,
            RefreshToken = refreshToken
        });

        // A failed refresh keeps the stored record, so its refresh token can be tried again.
        if (result != null && !result.IsError)
        {
            // The new record is built from the response's access token, rotated refresh token,
            // token type and expires_in seconds.
            ClientSecret secret = new(result.AccessToken, result.RefreshToken, result.TokenType, result.ExpiresIn);

            _embeddedDb.DeleteCollectionContents<ClientSecret>();
            _embeddedDb.Save(secret);

            return secret.AccessToken;
        }
        return string.Empty;
    }

    private void FindSecrets(out string clientSecret, out string clientId)
    {
        var isProduction = _configuration.GetSection("AppSettings").GetValue<bool>("IsProduction");

        if (isProduction)
        {
            clientId = "<client-id>";
            clientSecret = "<client-secret>";
        }
        else
        {
            clientId = "<test-client-id>";
            clientSecret = "<test-client-secret>";
        }
    }
}
