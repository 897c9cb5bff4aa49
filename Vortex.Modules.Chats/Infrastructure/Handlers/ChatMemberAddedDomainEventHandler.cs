using MediatR;
using Microsoft.AspNetCore.SignalR;
using Vortex.Modules.Chats.Domain;
using Vortex.Modules.Chats.Infrastructure.SignalR;
using Vortex.SignalR.Connections;

namespace Vortex.Modules.Chats.Infrastructure.Handlers;

/// <summary>
/// Joins every open connection of a newly added member to the chat's SignalR group, so a chat
/// made or extended while the member is connected reaches them without a reconnect.
/// </summary>
public sealed class ChatMemberAddedDomainEventHandler : INotificationHandler<ChatMemberAddedDomainEvent>
{
    private readonly IHubContext<ChatHub> _hubContext;
    private readonly IConnectionTracker _connectionTracker;

    public ChatMemberAddedDomainEventHandler(IHubContext<ChatHub> hubContext, IConnectionTracker connectionTracker)
    {
        _hubContext = hubContext;
        _connectionTracker = connectionTracker;
    }

    public async Task Handle(ChatMemberAddedDomainEvent notification, CancellationToken cancellationToken)
    {
        // The group name is the chat id's ToString(), the one the other handlers send to.
        foreach (var connectionId in _connectionTracker.GetConnections(notification.UserId))
        {
            await _hubContext.Groups.AddToGroupAsync(connectionId, notification.ChatId.ToString(), cancellationToken);
        }
    }
}
