/*
 * Turns a MessageSentDomainEvent into a SignalR "new_message" broadcast to the chat's group. It
 * reloads the message from the repository instead of relying on the event payload. It then
 * resolves display info for the sender, for the forwarded-from user, and for the replied-to
 * message and its sender, and sends one anonymous payload built from these lookups. Any user
 * lookup that returns null falls back to "unknown" placeholder values.
 */
using MediatR;
using Microsoft.AspNetCore.SignalR;
using Vortex.Modules.Chats.Application.Abstractions;
using Vortex.Modules.Chats.Domain;
using Vortex.Modules.Chats.Infrastructure.SignalR;
using Vortex.Shared.Kernel;

namespace Vortex.Modules.Chats.Infrastructure.Handlers;

public sealed class MessageSentDomainEventHandler : INotificationHandler<MessageSentDomainEvent>
{
    private readonly IHubContext<ChatHub> _hubContext;
    private readonly IMessageRepository _messageRepository;
    private readonly IUserDisplayNameProvider _displayNameProvider;

    public MessageSentDomainEventHandler(
        IHubContext<ChatHub> hubContext,
        IMessageRepository messageRepository,
        IUserDisplayNameProvider displayNameProvider)
    {
        _hubContext = hubContext;
        _messageRepository = messageRepository;
        _displayNameProvider = displayNameProvider;
    }

    public async Task Handle(MessageSentDomainEvent notification, CancellationToken cancellationToken)
    {
        // Reloaded because the event carries only ids and content; if the message is not found,
        // nothing is broadcast.
        var message = await _messageRepository.GetByIdAsync(notification.MessageId, cancellationToken);
        if (message == null)
        {
            return;
        }

        // Resolve sender information
        var senderInfo = await _displayNameProvider.GetUserInfoAsync(message.SenderId, cancellationToken);
        // Both branches must produce the same anonymous type, hence the (string?)null cast for
        // avatar in the fallback.
        var senderObj = senderInfo != null
            ? new { id = senderInfo.Id, username = senderInfo.Username, displayName = senderInfo.DisplayName, avatar = senderInfo.Avatar }
            : new { id = message.SenderId, username = "unknown", displayName = "Unknown", avatar = (string?)null };

        // Resolve forwarded-from info
        object? forwardedFromObj = null;
        if (message.ForwardedFromId.HasValue)
        {
            // ForwardedFromId is looked up as a user id, so forwardedFrom describes a user, not a
            // source message.
            var fwdUserInfo = await _displayNameProvider.GetUserInfoAsync(message.ForwardedFromId.Value, cancellationToken);
            forwardedFromObj = fwdUserInfo != null
                ? new { id = fwdUserInfo.Id, username = fwdUserInfo.Username, displayName = fwdUserInfo.DisplayName, avatar = fwdUserInfo.Avatar }
                : new { id = message.ForwardedFromId.Value, username = "unknown", displayName = "Unknown", avatar = (string?)null };
        }

        // Resolve reply-to info
        object? replyToObj = null;
        if (message.ReplyToId.HasValue)
        {
            // If the replied-to message is missing, replyTo stays null while replyToId is still
            // sent.
            var replyMsg = await _messageRepository.GetByIdAsync(message.ReplyToId.Value, cancellationToken);
            if (replyMsg != null)
            {
                var replySenderInfo = await _displayNameProvider.GetUserInfoAsync(replyMsg.SenderId, cancellationToken);
                // Quote is taken from the new message, not from the replied-to one, and the reply
                // sender object has no avatar field.
                replyToObj = new
                {
                    id = replyMsg.Id,
                    content = replyMsg.Content,
                    quote = message.Quote,
                    media = replyMsg.Media.Select(rm => new { id = rm.Id, type = rm.Type, url = rm.Url }).ToList(),
                    sender = replySenderInfo != null
                        ? new { id = replySenderInfo.Id, username = replySenderInfo.Username, displayName = replySenderInfo.DisplayName }
                        : new { id = replyMsg.SenderId, username = "unknown", displayName = "Unknown" }
                };
            }
        }

        // Targets the SignalR group named by the chat id's default Guid string; a connection
        // receives the message only if it joined under that same name.
        await _hubContext.Clients.Group(notification.ChatId.ToString())
            .SendAsync("new_message", new
            {
                id = message.Id,
                chatId = message.ChatId,
                senderId = message.SenderId,
                content = message.Content,
                type = message.Type,
                createdAt = message.CreatedAt,
                forwardedFromId = message.ForwardedFromId,
                forwardedFrom = forwardedFromObj,
                replyToId = message.ReplyToId,
                replyTo = replyToObj,
                quote = message.Quote,
                media = message.Media.Select(m => new
                {
                    id = m.Id,
                    type = m.Type,
                    url = m.Url,
                    filename = m.Filename,
                    size = m.Size
                }).ToList(),
                sender = senderObj,
                reactions = new List<object>(), // Newly created message has no reactions
                readBy = new List<object>()
            }, cancellationToken);
    }
}
