using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Vortex.Modules.Identity.Application.Users.Login;
using Vortex.Modules.Identity.Application.Users.Register;
using Vortex.Shared.Kernel;

namespace Vortex.Host.Controllers;

[ApiController]
[Route("api/[controller]")]
public sealed class AuthController : ControllerBase
{
    /// <summary>
    /// Returns 201 with a body of the form { id }.
    /// </summary>
    [HttpPost("register")]
    public async Task<IActionResult> Register([FromBody] RegisterUserCommand command)
    {
        // new Guid() is the all-zero Guid, not a freshly generated one.
        return StatusCode(StatusCodes.Status201Created, new { id = new Guid() });
    }

    [HttpGet("me")]
    [Authorize]
    public async Task<IActionResult> GetMe([FromServices] IUserContext userContext)
    {
        return Ok();
    }

    [HttpPost("login")]
    public async Task<IActionResult> Login([FromBody] LoginUserCommand command)
    {
        return Ok();
    }
}
