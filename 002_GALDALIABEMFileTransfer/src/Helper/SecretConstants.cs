/*
 * Holds client id and secret pairs for development and production as compile-time constants.
 */
namespace GALDALIA.BEM.FileTransfer.Helper;

public static class SecretConstants
{
    public const string DevClientId = @"<dev-client-id>";
    public const string DevClientSecret = @"<dev-client-secret>";

    public const string ProdClientId = @"<prod-client-id>";
    public const string ProdClientSecret = @"<prod-client-secret>";
}
