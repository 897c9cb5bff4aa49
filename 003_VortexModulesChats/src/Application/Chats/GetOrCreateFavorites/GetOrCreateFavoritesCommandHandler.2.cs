using System;
using System.Threading;
using System.Threading.Tasks;
using Vortex.Shared.Kernel;
using Vortex.Modules.Chats.Application.Abstractions;
using Vortex.Modules.Chats.Domain;

namespace Vortex.Modules.Chats.Application.Chats.GetOrCreateFavorites;

/// <summary>
/// Finds the user's saved-messages chat or lazily creates it, making the user its sole owner.
/// </summary>
public sealed class GetOrCreateFavoritesCommandHandler : ICommandHandler<GetOrCreateFavoritesCommand, Guid>
{
    private readonly IChatRepository _chatRepository;
    private readonly IChatsUnitOfWork _unitOfWork;

    public GetOrCreateFavoritesCommandHandler(IChatRepository chatRepository, IChatsUnitOfWork unitOfWork)
    {
        _chatRepository = chatRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Result<Guid>> Handle(GetOrCreateFavoritesCommand request, CancellationToken cancellationToken)
    {
        // 1. Попытка найти существующий чат "Избранное"
        var favorites = await _chatRepository.GetFavoritesAsync(request.UserId, cancellationToken);
        // An existing chat is returned without writing anything.
        if (favorites != null)
        {
            return Result.Success(favorites.Id);
        }

        // 2. Лениво создаем новый чат "Избранное"
        var chat = Chat.Create("Избранное", ChatType.Favorites, null);

        // Owner role lets GetFavoritesAsync locate this chat for the same user next time.
        chat.AddMember(request.UserId, ChatRole.Owner);

        _chatRepository.Add(chat);

        // Two concurrent calls for one user may both miss and each create a chat; nothing here
        // prevents it.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Result.Success(chat.Id);
    }
}
