using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Vortex.Shared.Kernel;
using ClaimTypes = Vortex.Shared.Kernel.ClaimTypes;

namespace Vortex.SignalR.Security;

public interface IUserIdentifier
{
    Guid GetUserId(ClaimsPrincipal? user);
}

/// <summary>
/// Reads the signed-in user's id from the ClaimTypes.INTERNAL_ID claim: of a hub caller, or of the
/// current request as the IUserContext. Guid.Empty when there is none.
/// </summary>
public sealed class UserIdentifier(IHttpContextAccessor httpContextAccessor) : IUserIdentifier, IUserContext
{
    public Guid UserId => GetUserId(httpContextAccessor.HttpContext?.User);

    public Guid GetUserId(ClaimsPrincipal? user) =>
        Guid.TryParse(user?.FindFirst(ClaimTypes.INTERNAL_ID)?.Value, out var id) ? id : Guid.Empty;
}
