/*
 * Builds a new chat from the command, adds each listed member in order, registers it with the
 * repository and commits through the unit of work before returning the new chat's id.
 */
using MediatR;
using Vortex.Shared.Kernel;
using Vortex.Modules.Chats.Domain;
using Vortex.Modules.Chats.Application.Abstractions;

namespace Vortex.Modules.Chats.Application.Chats.Create;

public sealed class CreateChatCommandHandler(
    IChatRepository chatRepository,
    IChatsUnitOfWork unitOfWork) : ICommandHandler<CreateChatCommand, Guid>
{
    public async Task<Result<Guid>> Handle(CreateChatCommand request, CancellationToken cancellationToken)
    {
        var chat = Chat.Create(request.Name, request.Type, null, null);

        for (int i = 0; i < request.MemberIds.Count; i++)
        {
            var userId = request.MemberIds[i];
            // Only group chats get an admin, and it is the first id. For example, ids [a, b] in a
            // Group give a Admin and b Member, while any other type makes everyone Member.
            var role = i == 0 && request.Type == ChatType.Group ? ChatRole.Admin : ChatRole.Member;
            chat.AddMember(userId, role);
        }

        chatRepository.Add(chat);
        await unitOfWork.SaveChangesAsync(cancellationToken);

        return Result.Success(chat.Id);
    }
}
