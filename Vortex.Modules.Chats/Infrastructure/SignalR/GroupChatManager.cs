/*
 * Joins a new connection to the SignalR group of every chat the user belongs to, as long as the
 * security service allows it. Each joined group is recorded against the connection in the groups
 * tracker.
 */
using Microsoft.AspNetCore.SignalR;
using Vortex.Modules.Chats.Domain;
using Vortex.Modules.Chats.Infrastructure.SignalR;
using Vortex.SignalR.Security;

namespace Vortex.SignalR.Groups;

public interface IGroupsTracker
{
    void Add(string connectionId, string groupName);
}

/// <summary>
/// The groups each connection joined in this scope.
/// </summary>
public sealed class GroupsTracker : IGroupsTracker
{
    /// <summary>
    /// Maps a connection id to the names of the groups it joined, and the set keeps a repeated join
    /// only once.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _groups = new();

    public void Add(string connectionId, string groupName)
    {
        if (!_groups.TryGetValue(connectionId, out var groups))
        {
            _groups[connectionId] = groups = new HashSet<string>();
        }
        groups.Add(groupName);
    }
}

/// <summary>
/// Joins a connection to the group of each chat its user may join.
/// </summary>
public sealed class GroupChatManager(
    IChatRepository chatRepository,
    IGroupSecurityService groupSecurityService,
    IGroupsTracker groupsTracker,
    IHubContext<ChatHub> hubContext)
{
    public async Task JoinUserChatsAsync(Guid userId, string connectionId, CancellationToken cancellationToken)
    {
        foreach (var chat in await chatRepository.GetUserChatsAsync(userId, cancellationToken))
        {
            // The chats are already filtered by membership, but CanJoin is checked again for each
            // chat, and a refused chat is skipped without stopping the rest.
            if (!groupSecurityService.CanJoin(userId, chat)) continue;

            var groupName = chat.Id.ToString();
            await hubContext.Groups.AddToGroupAsync(connectionId, groupName, cancellationToken);
            groupsTracker.Add(connectionId, groupName);
        }
    }
}
