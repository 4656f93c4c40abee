/*
 * Completes login from a callback code and state, refreshes tokens, supplies client secrets and
 * clears local data.
 */
using GALDALIA.BEM.FileTransfer.Models;

namespace GALDALIA.BEM.FileTransfer.Services;

public interface IAuthenticationService
{
    Task<bool> Callback(string code, string state);

    Task<string> RefreshToken(string refreshToken);

    ClientSecret FindSecret();

    Task ClearLocalData();
}
