/*
 * Deletes a batch of messages either for everyone or only for the requesting user, saves once,
 * then notifies SignalR clients. Each id is loaded one at a time, and ids that are not found or
 * belong to another chat are skipped. The for-everyone path deletes only the requester's own
 * messages and collects their ids, which are broadcast to the chat's group. The per-user path
 * calls DeleteForUser and notifies only that user.
 */
using MediatR;
using Microsoft.AspNetCore.SignalR;
using Vortex.Shared.Kernel;
using Vortex.Modules.Chats.Domain;
using Vortex.Modules.Chats.Application.Abstractions;
using Vortex.Modules.Chats.Infrastructure.SignalR;

namespace Vortex.Modules.Chats.Application.Messages.Delete;

public sealed class DeleteMessagesCommandHandler(
    IMessageRepository messageRepository,
    IChatsUnitOfWork unitOfWork,
    IHubContext<ChatHub> hubContext) : ICommandHandler<DeleteMessagesCommand>
{
    public async Task<Result> Handle(DeleteMessagesCommand request, CancellationToken cancellationToken)
    {
        var deletedIds = new List<Guid>();

        foreach (var id in request.MessageIds)
        {
            var message = await messageRepository.GetByIdAsync(id, cancellationToken);
            // Skipping messages whose ChatId differs keeps every change within request.ChatId.
            if (message == null || message.ChatId != request.ChatId) continue;

            if (request.DeleteForAll)
            {
                // Для простоты удалить для всех можно только своё сообщение.
                if (message.SenderId == request.UserId)
                {
                    message.Delete();
                    deletedIds.Add(id);
                }
            }
            else
            {
                message.DeleteForUser(request.UserId);
            }
        }

        // A single save commits all changes made in the loop, after every message has been
        // processed.
        await unitOfWork.SaveChangesAsync(cancellationToken);

        // The for-everyone event lists only the ids collected in the loop. The per-user event
        // echoes request.MessageIds as given, including ids the loop skipped as missing or from
        // another chat.
        if (request.DeleteForAll)
        {
            // Only the ids really deleted are broadcast; the list may be empty if nothing qualified.
            await hubContext.Clients.Group(request.ChatId.ToString())
                .SendAsync("messages_deleted", new { chatId = request.ChatId, messageIds = deletedIds, deleteForAll = true });
        }
        else
        {
            // Уведомляем только пользователя, что у него сообщения удалены
            await hubContext.Clients.User(request.UserId.ToString())
                .SendAsync("messages_deleted", new { chatId = request.ChatId, messageIds = request.MessageIds, deleteForAll = false });
        }

        return Result.Success();
    }
}
