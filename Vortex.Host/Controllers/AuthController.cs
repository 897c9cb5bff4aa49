/*
 * Exposes registration, login and current-user lookup over HTTP. Register and login send their
 * commands through MediatR and turn a failed result into 400 or 401. Login also sets the auth
 * cookie that the JWT bearer handler reads on later requests. GetMe takes the caller's id from
 * IUserContext and loads that user from the repository.
 */
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Vortex.Modules.Identity.Application.Users.Login;
using Vortex.Modules.Identity.Application.Users.Register;
using Vortex.Modules.Identity.Domain;
using Vortex.Shared.Kernel;

namespace Vortex.Host.Controllers;

[ApiController]
[Route("api/[controller]")]
public sealed class AuthController(ISender sender, IUserRepository userRepository) : ControllerBase
{
    /// <summary>
    /// Returns 201 with a body of the form { id }.
    /// </summary>
    [HttpPost("register")]
    public async Task<IActionResult> Register([FromBody] RegisterUserCommand command)
    {
        var result = await sender.Send(command);
        if (result.IsFailure) return BadRequest(result.Error);

        return StatusCode(StatusCodes.Status201Created, new { id = result.Value });
    }

    [HttpGet("me")]
    [Authorize]
    public async Task<IActionResult> GetMe([FromServices] IUserContext userContext)
    {
        // RequestAborted stops the lookup if the client disconnects. An authenticated id with no
        // stored user yields 404.
        var user = await userRepository.GetByIdAsync(userContext.UserId, HttpContext.RequestAborted);
        if (user is null) return NotFound();

        return Ok(new { user.Id, user.Username, user.DisplayName, user.Avatar, user.Bio, user.Birthday, user.CreatedAt, user.HideStoryViews });
    }

    /// <summary>
    /// Answers { token } and sets the same token as the cookie Program.cs reads first.
    /// </summary>
    [HttpPost("login")]
    public async Task<IActionResult> Login([FromBody] LoginUserCommand command)
    {
        var result = await sender.Send(command);
        if (result.IsFailure) return Unauthorized(result.Error);

        // This name must match the cookie the bearer handler reads, or cookie sign-in stops
        // working.
        Response.Cookies.Append("tasks-api-auth-token", result.Value, new CookieOptions { HttpOnly = true });
        return Ok(new { token = result.Value });
    }
}
