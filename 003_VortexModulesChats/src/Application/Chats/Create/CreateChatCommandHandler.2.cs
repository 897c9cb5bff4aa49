using System;
using System.Threading;
using System.Threading.Tasks;
using Vortex.Shared.Kernel;
using Vortex.Modules.Chats.Application.Abstractions;
using Vortex.Modules.Chats.Domain;

namespace Vortex.Modules.Chats.Application.Chats.Create;

/// <summary>
/// Creates a chat with every listed id as a member, in one save.
/// </summary>
public sealed class CreateChatCommandHandler : ICommandHandler<CreateChatCommand, Guid>
{
    private readonly IChatRepository _chatRepository;
    private readonly IChatsUnitOfWork _unitOfWork;

    public CreateChatCommandHandler(IChatRepository chatRepository, IChatsUnitOfWork unitOfWork)
    {
        _chatRepository = chatRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Result<Guid>> Handle(CreateChatCommand request, CancellationToken cancellationToken)
    {
        var chat = Chat.Create(request.Name, request.Type, null);

        foreach (var userId in request.MemberIds)
        {
            // Every member gets Member role, so the created chat has no owner; duplicates go
            // straight to AddMember.
            chat.AddMember(userId, ChatRole.Member);
        }

        _chatRepository.Add(chat);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Result.Success(chat.Id);
    }
}
