/*
 * Domain events raised when a chat is created, a member is added and a message is created.
 */
using MediatR;
using Vortex.Shared.Kernel;

namespace Vortex.Modules.Chats.Domain;

public sealed record ChatCreatedDomainEvent(Chat Chat) : IDomainEvent;
public sealed record ChatMemberAddedDomainEvent(Guid ChatId, Guid UserId) : IDomainEvent;
public sealed record MessageSentDomainEvent(Guid MessageId, Guid ChatId, Guid SenderId, string? Content) : IDomainEvent;
