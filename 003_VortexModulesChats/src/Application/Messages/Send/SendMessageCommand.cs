using MediatR;

namespace Vortex.Modules.Chats.Application.Messages.Send;

/// <summary>
/// Content is optional, so a message may consist only of attachments.
/// </summary>
public record SendMessageCommand(
    Guid ChatId, 
    Guid SenderId, 
    string? Content, 
    string Type, 
    Guid? ReplyToId,
    string? Quote,
    Guid? ForwardedFromId,
    List<AttachmentRequest>? Attachments) : IRequest<Guid>;

public record AttachmentRequest(
    string Type,
    string Url,
    string? FileName,
    long? FileSize
);
