/*
 * Removes a user's emoji reaction from a message, saves, and sends a reaction_removed event to the
 * chat's SignalR group. Like adding, it first checks that the message exists in the given chat and
 * returns NotFound otherwise. Unlike adding, a reaction the repository could not remove is only
 * logged. The event carries only the ids and the emoji, with no display name.
 */
using MediatR;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Vortex.Shared.Kernel;
using Vortex.Modules.Chats.Domain;
using Microsoft.Extensions.Logging;
using Vortex.Modules.Chats.Application.Abstractions;
using Vortex.Modules.Chats.Infrastructure.SignalR;

namespace Vortex.Modules.Chats.Application.Messages.React;

public sealed class RemoveReactionCommandHandler(
    IMessageRepository messageRepository,
    IChatsUnitOfWork unitOfWork,
    IHubContext<ChatHub> hubContext,
    ILogger<RemoveReactionCommandHandler> logger) : ICommandHandler<RemoveReactionCommand>
{
    public async Task<Result> Handle(RemoveReactionCommand request, CancellationToken cancellationToken)
    {
        logger.LogInformation(
            "RemoveReaction: MessageId={MessageId}, UserId={UserId}, Emoji={Emoji}, ChatId={ChatId}",
            request.MessageId, request.UserId, request.Emoji, request.ChatId);

        var message = await messageRepository.GetByIdAsync(request.MessageId, cancellationToken);
        // A message that belongs to a different chat counts as not found.
        if (message == null || message.ChatId != request.ChatId)
        {
            logger.LogWarning("RemoveReaction: Message not found {MessageId} in chat {ChatId}", request.MessageId, request.ChatId);
            return Result.Failure(new Error("Messages.NotFound", "Message not found."));
        }

        var success = await messageRepository.RemoveReactionAsync(request.MessageId, request.UserId, request.Emoji, cancellationToken);
        // A false result does not fail the request. The save and the reaction_removed broadcast
        // still run, so clients receive the event even when nothing was removed.
        if (!success)
        {
            logger.LogWarning("RemoveReaction: Reaction not found");
        }

        await unitOfWork.SaveChangesAsync(cancellationToken);
        logger.LogInformation("RemoveReaction: Reaction removed from database");

        await hubContext.Clients.Group(request.ChatId.ToString()).SendAsync("reaction_removed", new
        {
            messageId = request.MessageId,
            chatId = request.ChatId,
            userId = request.UserId,
            emoji = request.Emoji
        });

        logger.LogInformation("RemoveReaction: reaction_removed sent successfully");

        return Result.Success();
    }
}
