using Vortex.Shared.Kernel;

namespace Vortex.Modules.Chats.Application.Messages.Delete;

public sealed record DeleteMessagesCommand(
    Guid ChatId, 
    Guid UserId, 
    List<Guid> MessageIds, 
    bool DeleteForAll) : ICommand;
