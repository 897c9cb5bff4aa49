/*
 * Checks that the chat exists and that the sender belongs to it, builds the message with its
 * attachments, and saves it through the unit of work, which is the step that publishes the
 * message's event. If either check fails, a failure Result is returned before anything is added.
 */
using Vortex.Shared.Kernel;
using Vortex.Modules.Chats.Domain;
using Vortex.Modules.Chats.Application.Abstractions;

namespace Vortex.Modules.Chats.Application.Messages.Send;

/// <summary>
/// Stores a message from a member of the chat; new_message goes out once the save has published
/// the message's MessageSentDomainEvent.
/// </summary>
public sealed class SendMessageCommandHandler(
    IChatRepository chatRepository,
    IMessageRepository messageRepository,
    IChatsUnitOfWork unitOfWork) : ICommandHandler<SendMessageCommand, Guid>
{
    public async Task<Result<Guid>> Handle(SendMessageCommand request, CancellationToken cancellationToken)
    {
        var chat = await chatRepository.GetByIdAsync(request.ChatId, cancellationToken);
        if (chat == null)
        {
            return Result.Failure<Guid>(new Error("Chats.NotFound", "Chat not found."));
        }

        // ChatRepository.GetByIdAsync loads Members, so this check sees every member without
        // another query.
        if (!chat.Members.Any(m => m.UserId == request.SenderId))
        {
            return Result.Failure<Guid>(new Error("Chats.NotMember", "The sender is not a member of this chat."));
        }

        var message = Message.Create(
            request.ChatId,
            request.SenderId,
            request.Content,
            request.Type ?? "text",
            request.ReplyToId,
            request.Quote,
            request.ForwardedFromId,
            request.StoryId,
            request.StoryMediaUrl,
            request.StoryMediaType);

        // A null Attachments list adds no media.
        foreach (var attachment in request.Attachments ?? [])
        {
            message.AddMedia(attachment.Type, attachment.Url, attachment.FileName, attachment.FileSize);
        }

        messageRepository.Add(message);
        // Saving here also publishes the domain events, and the returned id is the one the domain
        // gave the message in Message.Create.
        await unitOfWork.SaveChangesAsync(cancellationToken);

        return Result.Success(message.Id);
    }
}
