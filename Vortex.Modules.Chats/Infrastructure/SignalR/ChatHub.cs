/*
 * Tracks each caller's connections, joins each connection to its chats' groups, and turns hub
 * calls into MediatR commands. Those commands carry the caller's own id from its claims, never an
 * id sent by the client.
 */
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Vortex.Modules.Chats.Application.Messages.Delete;
using Vortex.Modules.Chats.Application.Messages.React;
using Vortex.Shared.Kernel;
using Vortex.SignalR.Connections;
using Vortex.SignalR.Groups;
using Vortex.SignalR.Security;

namespace Vortex.Modules.Chats.Infrastructure.SignalR;

/// <summary>
/// The one hub, at /chats. On connect the caller joins the group of each of its chats, named by
/// the chat id's ToString(), which is where the handlers send.
/// </summary>
[Authorize]
public sealed class ChatHub(
    ISender sender,
    IUserIdentifier userIdentifier,
    IConnectionTracker connectionTracker,
    GroupChatManager groupChatManager) : Hub
{
    /// <summary>
    /// The id is read from the claims on every use, and a caller without a parseable id gets
    /// Guid.Empty.
    /// </summary>
    private Guid UserId => userIdentifier.GetUserId(Context.User);

    public override async Task OnConnectedAsync()
    {
        // The connection is tracked before the groups are joined, so if a member is added
        // meanwhile, ChatMemberAddedDomainEventHandler can find the connection through the tracker
        // and join it.
        connectionTracker.Add(UserId, Context.ConnectionId);
        await groupChatManager.JoinUserChatsAsync(UserId, Context.ConnectionId, Context.ConnectionAborted);
        await base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        // Only the tracker entry is removed here, since SignalR itself drops a closed connection
        // from its groups.
        connectionTracker.Remove(UserId, Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    public Task<Result> DeleteMessages(Guid chatId, List<Guid> messageIds, bool deleteForAll) =>
        sender.Send(new DeleteMessagesCommand(chatId, UserId, messageIds, deleteForAll));

    public Task<Result> AddReaction(Guid chatId, Guid messageId, string emoji) =>
        sender.Send(new AddReactionCommand(messageId, UserId, emoji, chatId));

    public Task<Result> RemoveReaction(Guid chatId, Guid messageId, string emoji) =>
        sender.Send(new RemoveReactionCommand(messageId, UserId, emoji, chatId));
}
