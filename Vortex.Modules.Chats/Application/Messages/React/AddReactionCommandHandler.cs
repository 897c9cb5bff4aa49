/*
 * Adds a user's emoji reaction to a message and broadcasts it to the chat's SignalR group with the
 * reactor's display name. The message is first loaded to confirm it exists and belongs to the
 * given chat. The repository's AddReactionAsync then applies the reaction and reports success, and
 * only after that does the unit of work save. The display name is looked up after saving, so the
 * reaction_added event carries a readable name next to the user id. Each step is logged with the
 * message, user, emoji and chat.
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

public sealed class AddReactionCommandHandler(
    IMessageRepository messageRepository,
    IChatsUnitOfWork unitOfWork,
    IHubContext<ChatHub> hubContext,
    IUserDisplayNameProvider displayNameProvider,
    ILogger<AddReactionCommandHandler> logger) : ICommandHandler<AddReactionCommand>
{
    public async Task<Result> Handle(AddReactionCommand request, CancellationToken cancellationToken)
    {
        logger.LogInformation(
            "AddReaction: MessageId={MessageId}, UserId={UserId}, Emoji={Emoji}, ChatId={ChatId}",
            request.MessageId, request.UserId, request.Emoji, request.ChatId);

        var message = await messageRepository.GetByIdAsync(request.MessageId, cancellationToken);
        // Checking ChatId as well turns a message id from another chat into the same NotFound
        // failure as a missing message.
        if (message == null || message.ChatId != request.ChatId)
        {
            logger.LogWarning("AddReaction: Message not found {MessageId} in chat {ChatId}", request.MessageId, request.ChatId);
            return Result.Failure(new Error("Messages.NotFound", "Message not found."));
        }

        var success = await messageRepository.AddReactionAsync(request.MessageId, request.UserId, request.Emoji, cancellationToken);
        // A false result from the repository is also reported as NotFound, and in that case
        // nothing is saved or broadcast.
        if (!success)
        {
            logger.LogWarning("AddReaction: Message not found {MessageId}", request.MessageId);
            return Result.Failure(new Error("Messages.NotFound", "Message not found."));
        }

        await unitOfWork.SaveChangesAsync(cancellationToken);
        logger.LogInformation("AddReaction: Reaction saved to database");

        var username = await displayNameProvider.GetDisplayNameAsync(request.UserId, cancellationToken);

        logger.LogInformation("AddReaction: Sending reaction_added to group {ChatId}", request.ChatId);
        await hubContext.Clients.Group(request.ChatId.ToString()).SendAsync("reaction_added", new
        {
            messageId = request.MessageId,
            chatId = request.ChatId,
            userId = request.UserId,
            username = username,
            emoji = request.Emoji
        });

        logger.LogInformation("AddReaction: reaction_added sent successfully");

        return Result.Success();
    }
}
