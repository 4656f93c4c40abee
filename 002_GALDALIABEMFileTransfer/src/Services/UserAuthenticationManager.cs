/*
 * Reads the name-identifier claim of the user on the request captured when the instance is built.
 */
using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace GALDALIA.BEM.FileTransfer.Services;

public class UserAuthenticationManager : IUserAuthenticationManager
{
    private HttpContext? _httpContext;

    public UserAuthenticationManager(IHttpContextAccessor httpContextAccessor)
    {
        // The context is read once, so later calls reflect only that request; without a request it
        // stays null.
        _httpContext = httpContextAccessor?.HttpContext;
    }

    public string AuthenticatedUser()
    {
        var claimsIdentity = GetClaimsIdentity();
        if (claimsIdentity != null)
        {
            var nameClaim = claimsIdentity.Claims.FirstOrDefault(e => e.Type == ClaimTypes.NameIdentifier);
            if(nameClaim is null)
            {
                // An identity without the claim yields this fixed text, while no identity at all
                // yields an empty string.
                return "Not logged in";
            }
            return nameClaim.Value;
        }

        return string.Empty;
    }

    ClaimsIdentity? GetClaimsIdentity()
    {
        return _httpContext?.User.Identity as ClaimsIdentity;
    }
}
