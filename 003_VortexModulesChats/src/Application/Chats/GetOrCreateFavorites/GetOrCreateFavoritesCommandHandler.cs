using MediatR;
using Microsoft.EntityFrameworkCore;
using Vortex.Shared.Kernel;
using Vortex.Modules.Chats.Domain;
using Vortex.Modules.Chats.Application.Abstractions;

namespace Vortex.Modules.Chats.Application.Chats.GetOrCreateFavorites;

public sealed class GetOrCreateFavoritesCommandHandler(
    IChatRepository chatRepository,
    IChatsUnitOfWork unitOfWork) : ICommandHandler<GetOrCreateFavoritesCommand, Guid>
{
    public async Task<Result<Guid>> Handle(GetOrCreateFavoritesCommand request, CancellationToken cancellationToken)
    {
        var existing = await chatRepository.GetFavoritesAsync(request.UserId, cancellationToken);

        if (existing != null)
        {
            return Result.Success(existing.Id);
        }

        // Пока передаем без аватара
        var chat = Chat.Create("Избранное", ChatType.Favorites, null, null);
        chat.AddMember(request.UserId, ChatRole.Owner);
        chatRepository.Add(chat);

        await unitOfWork.SaveChangesAsync(cancellationToken);

        return Result.Success(chat.Id);
    }
}
