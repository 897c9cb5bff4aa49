namespace Vortex.Modules.Chats.Application.Abstractions;

/// <summary>
/// Reads users from the module that owns them; both methods answer null for an unknown id.
/// </summary>
public interface IUserDisplayNameProvider
{
    Task<string?> GetDisplayNameAsync(Guid userId, CancellationToken cancellationToken);
    Task<UserInfo?> GetUserInfoAsync(Guid userId, CancellationToken cancellationToken);
}

public sealed record UserInfo(Guid Id, string Username, string DisplayName, string? Avatar);
