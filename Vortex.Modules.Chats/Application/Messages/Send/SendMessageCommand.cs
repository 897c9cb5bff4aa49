using MediatR;
using Vortex.Shared.Kernel;

namespace Vortex.Modules.Chats.Application.Messages.Send;

/// <summary>
/// Content is optional, so a message may consist only of attachments. A null Type sends "text".
/// </summary>
public record SendMessageCommand(
    Guid ChatId, 
    Guid SenderId, 
    string? Content, 
    string? Type, 
    List<AttachmentRequest>? Attachments,
    Guid? ReplyToId,
    string? Quote,
    Guid? ForwardedFromId,
    Guid? StoryId = null,
    string? StoryMediaUrl = null,
    string? StoryMediaType = null) : ICommand<Guid>;

public record AttachmentRequest(
    string Type,
    string Url,
    string? FileName,
    long? FileSize
);
