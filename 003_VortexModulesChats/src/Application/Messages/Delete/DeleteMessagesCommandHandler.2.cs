using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Vortex.Modules.Chats.Application.Abstractions;
using Vortex.Modules.Chats.Domain;
using Vortex.Modules.Chats.Infrastructure.SignalR;
using Vortex.Shared.Kernel;

namespace Vortex.Modules.Chats.Application.Messages.Delete;

/// <summary>
/// Deletes a batch of messages in one chat, then pushes a single live notice after saving.
/// </summary>
public sealed class DeleteMessagesCommandHandler : ICommandHandler<DeleteMessagesCommand>
{
    private readonly IMessageRepository _messageRepository;
    private readonly IChatsUnitOfWork _unitOfWork;
    private readonly IHubContext<ChatHub> _hubContext;

    public DeleteMessagesCommandHandler(
        IMessageRepository messageRepository,
        IChatsUnitOfWork unitOfWork,
        IHubContext<ChatHub> hubContext)
    {
        _messageRepository = messageRepository;
        _unitOfWork = unitOfWork;
        _hubContext = hubContext;
    }

    public async Task<Result> Handle(DeleteMessagesCommand request, CancellationToken cancellationToken)
    {
        var deletedIds = new List<Guid>();

        foreach (var msgId in request.MessageIds)
        {
            var message = await _messageRepository.GetByIdAsync(msgId, cancellationToken);
            // Unknown ids and messages from another chat are skipped silently, so a foreign id
            // cannot touch other chats.
            if (message == null || message.ChatId != request.ChatId) continue;

            if (request.DeleteForAll)
            {
                // Удаление у всех разрешено только автору
                if (message.SenderId == request.UserId)
                {
                    // Messages not sent by the requester are left out of deletedIds, so the
                    // broadcast lists only what was really removed.
                    message.Delete();
                    deletedIds.Add(msgId);
                }
            }
            else
            {
                // Удаление только у себя (работает для всех сообщений)
                message.DeleteForUser(request.UserId);
            }
        }

        // One save covers the whole batch; the notice goes out only after it succeeds, so clients
        // never hear of unsaved deletions.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Рассылка через SignalR
        if (request.DeleteForAll)
        {
            // The whole chat group hears of global deletions; deletedIds may be empty if nothing
            // qualified.
            await _hubContext.Clients.Group(request.ChatId.ToString())
                .SendAsync("messages_deleted", new { ChatId = request.ChatId, MessageIds = deletedIds, Global = true });
        }
        else
        {
            // Удаление только у себя - уведомляем конкретного пользователя
            await _hubContext.Clients.User(request.UserId.ToString())
                .SendAsync("messages_deleted", new { ChatId = request.ChatId, MessageIds = request.MessageIds, Global = false });
        }

        // Succeeds even when no message matched or qualified.
        return Result.Success();
    }
}
