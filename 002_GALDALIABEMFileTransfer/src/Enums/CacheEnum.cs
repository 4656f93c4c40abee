/*
 * Keys for token data kept in a cache: tokens, lifetime and expiry.
 */
namespace GALDALIA.BEM.FileTransfer.Enums;

public enum CacheEnum
{
    AccessToken = 0,
    RefreshToken = 1,
    TokenLifetime = 2,
    AccessTokenExpires = 3
}
