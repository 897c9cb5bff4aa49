/*
 * Answers the Chats module's user lookups from the Identity user store, giving null for an id that
 * names no user.
 */
using Vortex.Modules.Chats.Application.Abstractions;
using Vortex.Modules.Identity.Domain;

namespace Vortex.Modules.Identity.Infrastructure;

/// <summary>
/// Hands the Chats module the users it shows beside messages and reactions.
/// </summary>
public sealed class UserDisplayNameProvider(IUserRepository userRepository) : IUserDisplayNameProvider
{
    public async Task<string?> GetDisplayNameAsync(Guid userId, CancellationToken cancellationToken) =>
        (await userRepository.GetByIdAsync(userId, cancellationToken))?.DisplayName;

    /// <summary>
    /// Each call loads the whole user by id. A missing user gives null rather than an empty
    /// UserInfo.
    /// </summary>
    public async Task<UserInfo?> GetUserInfoAsync(Guid userId, CancellationToken cancellationToken)
    {
        var user = await userRepository.GetByIdAsync(userId, cancellationToken);
        return user == null ? null : new UserInfo(user.Id, user.Username, user.DisplayName, user.Avatar);
    }
}
