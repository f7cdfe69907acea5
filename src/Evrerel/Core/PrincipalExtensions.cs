using System.Security.Claims;
using System.Security.Principal;

namespace Evrerel.Core
{
    public static class PrincipalExtensions
    {
        /// <summary>
        /// The user's NameIdentifier claim, or null when there is none.
        /// </summary>
        public static string GetUserId(this IPrincipal user)
        {
            return (user as ClaimsPrincipal)?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        }
    }
}
