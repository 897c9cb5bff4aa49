/*
 * Returns the id of a user's favorites chat. It reuses the chat the repository finds for that
 * user, and otherwise creates a chat of type Favorites with the user as its only member and Owner.
 * The new chat is saved before its id is returned.
 */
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

        // Finding a chat returns early, so no save runs and no second favorites chat is created.
        if (existing != null)
        {
            return Result.Success(existing.Id);
        }

        // Пока передаем без аватара
        var chat = Chat.Create("Избранное", ChatType.Favorites, null, null);
        // The requesting user is the only member added, with the Owner role.
        chat.AddMember(request.UserId, ChatRole.Owner);
        chatRepository.Add(chat);

        await unitOfWork.SaveChangesAsync(cancellationToken);

        return Result.Success(chat.Id);
    }
}
