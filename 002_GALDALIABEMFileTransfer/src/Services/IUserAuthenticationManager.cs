/*
 * Returns the currently authenticated user as a string.
 */
namespace GALDALIA.BEM.FileTransfer.Services;

public interface IUserAuthenticationManager
{
    string AuthenticatedUser();
}
