/*
 * Loads and tracks chats in ChatsDbContext, always with their members, so membership checks on a
 * loaded chat need no further query. Add, Update and Remove only mark changes, which take effect
 * at the next save.
 */
using Microsoft.EntityFrameworkCore;
using Vortex.Modules.Chats.Domain;

namespace Vortex.Modules.Chats.Infrastructure.Persistence;

public sealed class ChatRepository(ChatsDbContext context) : IChatRepository
{
    public void Add(Chat chat) => context.Chats.Add(chat);

    public void Update(Chat chat) => context.Chats.Update(chat);

    public void Remove(Chat chat) => context.Chats.Remove(chat);

    public Task<Chat?> GetByIdAsync(Guid id, CancellationToken cancellationToken) =>
        context.Chats.Include(c => c.Members).FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

    /// <summary>
    /// When a user is in several favorites chats, the earliest created one is returned, and null is
    /// returned when there is none.
    /// </summary>
    public Task<Chat?> GetFavoritesAsync(Guid userId, CancellationToken cancellationToken) =>
        context.Chats.Include(c => c.Members)
            .Where(c => c.Type == ChatType.Favorites && c.Members.Any(m => m.UserId == userId))
            .OrderBy(c => c.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

    public Task<List<Chat>> GetUserChatsAsync(Guid userId, CancellationToken cancellationToken) =>
        context.Chats.Include(c => c.Members)
            .Where(c => c.Members.Any(m => m.UserId == userId))
            .OrderBy(c => c.CreatedAt)
            .ToListAsync(cancellationToken);
}
