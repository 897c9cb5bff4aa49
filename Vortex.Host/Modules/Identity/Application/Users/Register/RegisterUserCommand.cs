using Vortex.Shared.Kernel;

namespace Vortex.Modules.Identity.Application.Users.Register;

/// <summary>
/// A missing DisplayName takes the username.
/// </summary>
public sealed record RegisterUserCommand(string Username, string Password, string? DisplayName) : ICommand<Guid>;
