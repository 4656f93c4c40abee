/*
 * Supplies HTTP clients and request messages for the remote API, and reports whether a token is
 * stored.
 */
using System.Net.Http;

namespace GALDALIA.BEM.FileTransfer.Services;

public interface IApiClient
{
    Task<HttpClient> GetClient();

    Task<HttpRequestMessage> GetRequestMessage(string path, bool pathIsFull = false);

    Task<HttpClient> PostClient(bool useBaseAddress);

    Task<bool> HasToken();
}
