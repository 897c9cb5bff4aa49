/*
 * Carries the name, chat type and ordered member ids used to create a chat.
 */
using MediatR;
using Vortex.Shared.Kernel;
using Vortex.Modules.Chats.Domain;

namespace Vortex.Modules.Chats.Application.Chats.Create;

public sealed record CreateChatCommand(string Name, ChatType Type, List<Guid> MemberIds) : ICommand<Guid>;
