using Vortex.Modules.Chats.Domain;

namespace Vortex.SignalR.Security;

public interface IGroupSecurityService
{
    bool CanJoin(Guid userId, Chat chat);
}

/// <summary>
/// Only a member of a chat may join its group.
/// </summary>
public sealed class GroupSecurityService : IGroupSecurityService
{
    public bool CanJoin(Guid userId, Chat chat) => chat.Members.Any(m => m.UserId == userId);
}
