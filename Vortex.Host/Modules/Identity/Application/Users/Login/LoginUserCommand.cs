using Vortex.Shared.Kernel;

namespace Vortex.Modules.Identity.Application.Users.Login;

/// <summary>
/// Answers a signed JWT that holds the user's id under ClaimTypes.INTERNAL_ID.
/// </summary>
public sealed record LoginUserCommand(string Username, string Password) : ICommand<string>;
